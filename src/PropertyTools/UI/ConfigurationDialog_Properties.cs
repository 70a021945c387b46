/*
 * Drives the property editor part of the configuration dialog. It owner-draws the property list
 * combo box, manages the linked-list mapping list view, commits the editor fields into a property
 * definition, and enables or disables editor controls. Each mapping lives as a cloned object in
 * its list view item's Tag. GetLinkedListMappingsFromListView reads the mappings back sorted, and
 * the view is re-sorted by reloading it from that result. In the property list combo, index 0
 * means no list, index 1 means linked lists, and higher indices hold list definitions.
 * TryCommitPropertyEdits checks the names against the catalogs, writes the fields into an existing
 * or new definition, then refreshes the list and reselects the property.
 */
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace PropertyTools.UI
{
    internal sealed partial class ConfigurationDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// Paints each combo entry with TextRenderer and draws the first two entries in bold. The
        /// background is painted before the index check, so an index of -1 (nothing to draw) still
        /// gets a cleared background.
        /// </summary>
        private void PropertyListComboBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();

            if (e.Index < 0)
            {
                return;
            }

            object item = m_propertyListComboBox.Items[e.Index];
            // List definitions show their Name, other items use ToString, and a null item draws as
            // empty text.
            string text = item is PropertyPanelListDefinition list ? list.Name : item?.ToString() ?? string.Empty;
            bool isSpecialEntry = e.Index == 0 || e.Index == 1;

            // A bold font is created for each draw of a special entry and disposed in the finally
            // block. The event's own font is not disposed because this handler did not create it.
            Font font = isSpecialEntry
                ? new Font(e.Font, FontStyle.Bold)
                : e.Font;
            try
            {
                TextRenderer.DrawText(
                    e.Graphics,
                    text,
                    font,
                    e.Bounds,
                    e.ForeColor,
                    TextFormatFlags.Left);
            }
            finally
            {
                if (isSpecialEntry)
                {
                    font.Dispose();
                }
            }

            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Compares the given mappings with the list view contents position by position: Value uses
        /// an ordinal case-insensitive match and ListId must be equal. The view side comes back
        /// sorted, so the caller's list must be in the same order to match. A null list counts as
        /// zero mappings, so null against an empty view returns true.
        /// </summary>
        private bool LinkedListMappingsMatch(IReadOnlyList<PropertyPanelLinkedListMapping> mappings)
        {
            List<PropertyPanelLinkedListMapping> currentMappings = GetLinkedListMappingsFromListView();
            if ((mappings?.Count ?? 0) != currentMappings.Count)
            {
                return false;
            }

            for (int i = 0; i < currentMappings.Count; i++)
            {
                // Indexing mappings is safe here because the count check above already guaranteed
                // equal non-null lengths.
                PropertyPanelLinkedListMapping left = mappings[i];
                PropertyPanelLinkedListMapping right = currentMappings[i];
                if (!string.Equals(left.Value, right.Value, StringComparison.OrdinalIgnoreCase) || left.ListId != right.ListId)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Clears and rebuilds the view, sorted by Value with an ordinal case-insensitive order.
        /// BeginUpdate/EndUpdate suppress repaints during the rebuild. Each mapping is cloned, so
        /// later edits in the view do not change the caller's objects.
        /// </summary>
        private void LoadLinkedListMappings(IReadOnlyList<PropertyPanelLinkedListMapping> mappings)
        {
            m_linkedListMappingsListView.BeginUpdate();
            m_linkedListMappingsListView.Items.Clear();

            if (mappings != null)
            {
                foreach (PropertyPanelLinkedListMapping mapping in mappings.OrderBy(mapping => mapping.Value, StringComparer.OrdinalIgnoreCase))
                {
                    AddLinkedListMappingItem(mapping.Clone());
                }
            }

            m_linkedListMappingsListView.EndUpdate();
            // The rebuild drops the selection, so the edit and delete buttons are recomputed
            // afterwards.
            UpdateLinkedListMappingButtonState();
        }

        /// <summary>
        /// The value goes in the first column and the list name in the second. The Tag holds the
        /// mapping object, which is what GetLinkedListMappingsFromListView reads back.
        /// </summary>
        private void AddLinkedListMappingItem(PropertyPanelLinkedListMapping mapping)
        {
            ListViewItem item = new ListViewItem(mapping.Value ?? string.Empty);
            item.SubItems.Add(GetListName(mapping.ListId));
            item.Tag = mapping;
            m_linkedListMappingsListView.Items.Add(item);
        }

        /// <summary>
        /// Finds the list name by a linear search of m_listDefinitions, and the first matching id
        /// wins. A null or unknown id gives an empty name, so a mapping without a valid list shows
        /// a blank list column.
        /// </summary>
        private string GetListName(int? listId)
        {
            if (listId == null)
            {
                return string.Empty;
            }

            foreach (PropertyPanelListDefinition definition in m_listDefinitions)
            {
                if (definition.Id == listId.Value)
                {
                    return definition.Name;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns independent clones of the tagged mappings, sorted by Value with current-culture
        /// case-insensitive comparison. Items whose Tag is not a mapping are skipped.
        /// </summary>
        private List<PropertyPanelLinkedListMapping> GetLinkedListMappingsFromListView()
        {
            var mappings = new List<PropertyPanelLinkedListMapping>(m_linkedListMappingsListView.Items.Count);
            foreach (ListViewItem item in m_linkedListMappingsListView.Items)
            {
                if (item.Tag is PropertyPanelLinkedListMapping mapping)
                {
                    mappings.Add(mapping.Clone());
                }
            }

            mappings.Sort((left, right) => string.Compare(left.Value, right.Value, StringComparison.CurrentCultureIgnoreCase));
            return mappings;
        }

        private void LinkedListMappingsListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateLinkedListMappingButtonState();
        }

        /// <summary>
        /// Edit and delete are enabled only when the list combo is enabled, the linked-lists entry
        /// (index 1) is chosen, and a row is selected.
        /// </summary>
        private void UpdateLinkedListMappingButtonState()
        {
            bool enabled = m_propertyListComboBox.Enabled && IsLinkedListsSelected() && m_linkedListMappingsListView.SelectedItems.Count > 0;
            m_editLinkedListMappingButton.Enabled = enabled;
            m_deleteLinkedListMappingButton.Enabled = enabled;
        }

        /// <summary>
        /// When focus leaves the name box, copies the name into a blank or whitespace-only display
        /// name. For example, name "PartNumber" with an empty display name gives display name
        /// "PartNumber"; a display name that is already filled is kept.
        /// </summary>
        private void PropertyNameTextBox_Leave(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(m_propertyDisplayNameTextBox.Text) && !string.IsNullOrWhiteSpace(m_propertyNameTextBox.Text))
            {
                m_propertyDisplayNameTextBox.Text = m_propertyNameTextBox.Text;
            }
        }

        private void AddLinkedListMappingButton_Click(object? sender, EventArgs e)
        {
            // Passing null opens the editor in add mode, and a saved result becomes a new row.
            if (TryEditLinkedListMapping(null, out PropertyPanelLinkedListMapping? mapping) && mapping != null)
            {
                AddOrReplaceLinkedListMapping(mapping, null);
            }
        }

        private void EditLinkedListMappingButton_Click(object? sender, EventArgs e)
        {
            if (m_linkedListMappingsListView.SelectedItems.Count == 0)
            {
                return;
            }

            // Only the first selected row is edited, even if several are selected.
            ListViewItem item = m_linkedListMappingsListView.SelectedItems[0];
            if (!(item.Tag is PropertyPanelLinkedListMapping existingMapping))
            {
                return;
            }

            if (TryEditLinkedListMapping(existingMapping, out PropertyPanelLinkedListMapping? editedMapping) && editedMapping != null)
            {
                AddOrReplaceLinkedListMapping(editedMapping, item);
            }
        }

        private void DeleteLinkedListMappingButton_Click(object? sender, EventArgs e)
        {
            if (m_linkedListMappingsListView.SelectedItems.Count == 0)
            {
                return;
            }

            // Removes the first selected row, then refreshes the editor buttons and the mapping
            // buttons, since the selection is now gone.
            m_linkedListMappingsListView.Items.Remove(m_linkedListMappingsListView.SelectedItems[0]);
            UpdatePropertyEditorButtonState();
            UpdateLinkedListMappingButtonState();
        }

        /// <summary>
        /// For an existing row, updates its text, list column and Tag in place; otherwise appends a
        /// new row. The view is then rebuilt in sorted order, which replaces every item object, so
        /// existingItem is no longer in the view and the selection is cleared.
        /// </summary>
        private void AddOrReplaceLinkedListMapping(PropertyPanelLinkedListMapping mapping, ListViewItem? existingItem)
        {
            if (existingItem != null)
            {
                existingItem.Text = mapping.Value ?? string.Empty;
                // SubItems[1] exists because AddLinkedListMappingItem always adds the list-name
                // subitem.
                existingItem.SubItems[1].Text = GetListName(mapping.ListId);
                existingItem.Tag = mapping;
            }
            else
            {
                AddLinkedListMappingItem(mapping);
            }

            SortLinkedListMappingItems();
            UpdatePropertyEditorButtonState();
        }

        /// <summary>
        /// Sorts by a round trip: reads sorted clones out of the view, and LoadLinkedListMappings
        /// clears the view and re-adds them in its own value order.
        /// </summary>
        private void SortLinkedListMappingItems()
        {
            var mappings = GetLinkedListMappingsFromListView();
            LoadLinkedListMappings(mappings);
        }

        /// <summary>
        /// Builds a small modal form in code to enter a value and choose a list. It returns true
        /// with a new mapping only when Save is pressed; the existing mapping is used only to
        /// prefill the fields and is not modified. The value is trimmed, and choosing the blank
        /// list entry gives a null ListId.
        /// </summary>
        private bool TryEditLinkedListMapping(PropertyPanelLinkedListMapping existingMapping, out PropertyPanelLinkedListMapping? mapping)
        {
            mapping = null;

            using (var dialog = new Form())
            {
                dialog.Width = 420;
                dialog.Height = 175;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.Text = existingMapping == null ? "Add Linked List Mapping" : "Edit Linked List Mapping";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ShowIcon = false;
                dialog.ShowInTaskbar = false;

                var valueLabel = new Label { Left = 20, Top = 22, Width = 110, Text = "Property Value:" };
                var valueTextBox = new TextBox { Left = 140, Top = 18, Width = 230, Text = existingMapping?.Value ?? string.Empty };

                var listLabel = new Label { Left = 20, Top = 56, Width = 110, Text = "List:" };
                var listComboBox = new ComboBox { Left = 140, Top = 52, Width = 230, DropDownStyle = ComboBoxStyle.DropDownList };
                // The blank first entry allows a mapping with no list. TryCommitPropertyEdits
                // later rejects such mappings.
                listComboBox.Items.Add(string.Empty);
                foreach (PropertyPanelListDefinition definition in m_listDefinitions.OrderBy(definition => definition.Name, StringComparer.OrdinalIgnoreCase))
                {
                    listComboBox.Items.Add(definition);
                }
                // DisplayMember shows definition names. The blank string item has no Name property
                // and displays as itself.
                listComboBox.DisplayMember = nameof(PropertyPanelListDefinition.Name);
                listComboBox.SelectedIndex = 0;
                // Preselects the list that matches the existing ListId, starting at index 1 to
                // skip the blank entry. If no list matches, the blank entry stays selected.
                if (existingMapping?.ListId != null)
                {
                    for (int i = 1; i < listComboBox.Items.Count; i++)
                    {
                        if (listComboBox.Items[i] is PropertyPanelListDefinition definition && definition.Id == existingMapping.ListId.Value)
                        {
                            listComboBox.SelectedIndex = i;
                            break;
                        }
                    }
                }

                // Each button's DialogResult closes the modal form with that result. AcceptButton
                // and CancelButton below map Enter and Esc to them.
                var okButton = new Button { Text = "Save", Left = 190, Width = 80, Top = 92, DialogResult = DialogResult.OK };
                var cancelButton = new Button { Text = "Cancel", Left = 290, Width = 80, Top = 92, DialogResult = DialogResult.Cancel };

                // The form is themed first, then the labels, text box and combo box get the
                // current theme colors one by one.
                ApplyThemeToControl(dialog);
                dialog.BackColor = m_currentColors.Background;
                dialog.ForeColor = m_currentColors.ForegroundText;
                valueLabel.ForeColor = m_currentColors.LabelText;
                listLabel.ForeColor = m_currentColors.LabelText;
                valueTextBox.BackColor = m_currentColors.TextBoxBackground;
                valueTextBox.ForeColor = m_currentColors.TextBoxForeground;
                listComboBox.BackColor = m_currentColors.TextBoxBackground;
                listComboBox.ForeColor = m_currentColors.TextBoxForeground;
                ApplyThemeToButton(okButton);
                ApplyThemeToButton(cancelButton);

                dialog.Controls.Add(valueLabel);
                dialog.Controls.Add(valueTextBox);
                dialog.Controls.Add(listLabel);
                dialog.Controls.Add(listComboBox);
                dialog.Controls.Add(okButton);
                dialog.Controls.Add(cancelButton);
                dialog.AcceptButton = okButton;
                dialog.CancelButton = cancelButton;

                // Any result other than OK, such as Cancel or the close box, returns false and
                // leaves mapping null.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return false;
                }

                mapping = new PropertyPanelLinkedListMapping
                {
                    Value = valueTextBox.Text.Trim(),
                    ListId = listComboBox.SelectedItem is PropertyPanelListDefinition selectedDefinition ? selectedDefinition.Id : (int?)null
                };
                return true;
            }
        }

        private void AddPropertyButton_Click(object sender, EventArgs e)
        {
            BeginNewPropertyEdit();
        }

        private void CancelPropertyButton_Click(object sender, EventArgs e)
        {
            ClearPropertyEditor(true);
        }

        private void SavePropertyButton_Click(object sender, EventArgs e)
        {
            TryCommitPropertyEdits(showSavedMessage: true);
        }

        /// <summary>
        /// Returns false after a warning when validation fails. It returns true when there is
        /// nothing to save or the save succeeded. showSavedMessage only decides whether focus moves
        /// to the display name afterwards.
        /// </summary>
        private bool TryCommitPropertyEdits(bool showSavedMessage)
        {
            string propertyName = m_propertyNameTextBox.Text?.Trim();
            string displayName = m_propertyDisplayNameTextBox.Text?.Trim();

            // An untouched editor for a new property (both names blank, nothing selected) counts
            // as nothing to commit.
            if (string.IsNullOrWhiteSpace(propertyName) && string.IsNullOrWhiteSpace(displayName) && m_selectedPropertyId == null)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(propertyName))
            {
                MessageBox.Show(this, "Please enter a property name.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                MessageBox.Show(this, "Please enter a property display name.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            bool isCustomProperty = m_isCustomPropertyCheckBox.Checked;
            // The special-property branch runs before the catalog checks. A special definition's
            // name would otherwise be rejected by the non-custom check below.
            if (m_selectedPropertyId != null
                && TryGetPropertyDefinitionById(m_selectedPropertyId.Value, out PropertyPanelPropertyDefinition? selectedSpecialProperty)
                && selectedSpecialProperty != null
                && IsSpecialPropertyDefinition(selectedSpecialProperty))
            {
                // Only the display name and tooltip are stored for special properties; the rest is left as-is.
                selectedSpecialProperty.DisplayName = displayName;
                selectedSpecialProperty.Tooltip = m_propertyTooltipTextBox.Text.Trim();
                RefreshPropertyList();
                SelectPropertyById(selectedSpecialProperty.Id);
                return true;
            }
            if (isCustomProperty)
            {
                // Custom names must not collide with any standard or special catalog name.
                if (InventorStandardPropertyCatalog.Contains(propertyName) || SpecialPropertyCatalog.Contains(propertyName))
                {
                    MessageBox.Show(this, "Custom property names must not match predefined standard or special property names.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            else
            {
                // A non-custom name must be a standard catalog name and must not be a special one.
                if (SpecialPropertyCatalog.Contains(propertyName))
                {
                    MessageBox.Show(this, "Special properties are added from Document Categories > Group Definition, not from the Properties list.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                if (!InventorStandardPropertyCatalog.Contains(propertyName))
                {
                    MessageBox.Show(this, "Standard properties must match a predefined Inventor standard property name.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            // Finds the selected definition by id. If the id is not found, the code falls through
            // to creating a new definition.
            PropertyPanelPropertyDefinition definition = null;
            if (m_selectedPropertyId != null)
            {
                for (int i = 0; i < m_propertyDefinitions.Count; i++)
                {
                    if (m_propertyDefinitions[i].Id == m_selectedPropertyId.Value)
                    {
                        definition = m_propertyDefinitions[i];
                        break;
                    }
                }
            }

            bool isNewDefinition = definition == null;
            if (definition == null)
            {
                // A new definition takes the current counter value, and its SortOrder equal to the
                // count places it last. The counter then skips reserved ids: with the counter at
                // 10 and 11 reserved, the definition gets 10 and the counter ends at 12.
                definition = new PropertyPanelPropertyDefinition
                {
                    Id = m_nextPropertyId++,
                    SortOrder = m_propertyDefinitions.Count
                };
                while (SpecialPropertyCatalog.IsReservedId(m_nextPropertyId))
                {
                    m_nextPropertyId++;
                }
            }

            // These assignments happen before the linked-list validation below. A failed
            // validation returns false with the definition already updated. A new property is
            // added to m_propertyDefinitions only after the validation passes.
            definition.Name = propertyName;
            definition.DisplayName = displayName;
            definition.IsCustom = isCustomProperty;
            definition.IsReadOnly = m_isReadOnlyPropertyCheckBox.Checked;
            definition.IsMandatory = m_isMandatoryCheckBox.Checked;
            definition.Type = GetSelectedPropertyType();
            // All list-related fields are reset here so that only the branch below sets them.
            // Switching away from linked lists therefore drops the old mappings.
            definition.ListId = null;
            definition.UseLinkedLists = false;
            definition.LinkedListPropertyName = string.Empty;
            definition.LinkedListMappings.Clear();
            // Source index 1 means "Special": the property name is cleared and the value comes
            // from the sub-type combo, falling back to "Sheet metal" when nothing is selected.
            // Otherwise the name and value come from the text boxes.
            bool hideSpecial = m_hideIfSourceTypeComboBox.SelectedIndex == 1;
            definition.HideIfSourceType = hideSpecial ? "Special" : "Property";
            definition.HideIfPropertyName = hideSpecial ? string.Empty : m_hideIfPropertyNameTextBox.Text.Trim();
            // Operator index 1 stores "Is not"; any other index stores "Is".
            definition.HideIfOperator = m_hideIfOperatorComboBox.SelectedIndex == 1 ? "Is not" : "Is";
            definition.HideIfValue = hideSpecial ? (m_hideIfSubTypeValueComboBox.SelectedItem?.ToString() ?? "Sheet metal") : m_hideIfValueTextBox.Text.Trim();
            definition.Tooltip = m_propertyTooltipTextBox.Text.Trim();

            // Linked-list mode needs a base property name, at least one mapping, and a list on
            // every mapping. Each failure focuses the relevant control.
            if (m_propertyListComboBox.Enabled && IsLinkedListsSelected())
            {
                string linkedListPropertyName = m_linkedListPropertyTextBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(linkedListPropertyName))
                {
                    MessageBox.Show(this, "Please enter a value for \"Linked list based on iProperty\".", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    m_linkedListPropertyTextBox.Focus();
                    return false;
                }

                List<PropertyPanelLinkedListMapping> linkedListMappings = GetLinkedListMappingsFromListView();
                if (linkedListMappings.Count == 0)
                {
                    MessageBox.Show(this, "Please add at least one Property Value / List mapping for the linked list.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    m_addLinkedListMappingButton.Focus();
                    return false;
                }

                if (linkedListMappings.Any(mapping => mapping.ListId == null))
                {
                    MessageBox.Show(this, "One or more linked list mappings have no list assigned. Please assign a list to every mapping.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    m_addLinkedListMappingButton.Focus();
                    return false;
                }

                definition.UseLinkedLists = true;
                definition.LinkedListPropertyName = linkedListPropertyName;
                // The stored mappings are fresh clones read from the view, so later edits in the
                // view do not change the definition.
                definition.LinkedListMappings = linkedListMappings;
            }
            else if (m_propertyListComboBox.Enabled && m_propertyListComboBox.SelectedIndex > 1)
            {
                // Indices above 1 hold list definitions. Index 0 leaves ListId null, which means
                // no list.
                if (m_propertyListComboBox.SelectedItem is PropertyPanelListDefinition selectedList)
                {
                    definition.ListId = selectedList.Id;
                }
            }

            // A new definition is added to the collection only after every validation has passed.
            if (isNewDefinition)
            {
                m_propertyDefinitions.Add(definition);
            }

            // Rebuilding the list resets the list box, so the saved property is selected again by
            // its id.
            RefreshPropertyList();
            SelectPropertyById(definition.Id);

            if (showSavedMessage)
            {
                m_propertyDisplayNameTextBox.Focus();
            }

            return true;
        }

        /// <summary>
        /// Searches from index 1 for a list definition with the given id. If none is found, it
        /// falls back to index 0 (no list).
        /// </summary>
        private void SelectPropertyListById(int listId)
        {
            for (int i = 1; i < m_propertyListComboBox.Items.Count; i++)
            {
                if (m_propertyListComboBox.Items[i] is PropertyPanelListDefinition definition && definition.Id == listId)
                {
                    m_propertyListComboBox.SelectedIndex = i;
                    return;
                }
            }

            m_propertyListComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// The list box index is taken from the display-ordered list, so that ordering must match
        /// the list box items. An unknown id leaves the selection unchanged.
        /// </summary>
        private void SelectPropertyById(int propertyId)
        {
            IReadOnlyList<PropertyPanelPropertyDefinition> displayOrderedList = GetDisplayOrderedList();
            for (int i = 0; i < displayOrderedList.Count; i++)
            {
                if (displayOrderedList[i].Id == propertyId)
                {
                    m_propertyListBox.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Maps combo index 1 to Number and 2 to YesNo. Index 0, -1 or any other index gives Text.
        /// SetSelectedPropertyType below is the inverse mapping.
        /// </summary>
        private PropertyPanelPropertyType GetSelectedPropertyType()
        {
            switch (m_propertyTypeComboBox.SelectedIndex)
            {
                case 1:
                    return PropertyPanelPropertyType.Number;
                case 2:
                    return PropertyPanelPropertyType.YesNo;
                default:
                    return PropertyPanelPropertyType.Text;
            }
        }

        private void SetSelectedPropertyType(PropertyPanelPropertyType propertyType)
        {
            switch (propertyType)
            {
                case PropertyPanelPropertyType.Number:
                    m_propertyTypeComboBox.SelectedIndex = 1;
                    break;
                case PropertyPanelPropertyType.YesNo:
                    m_propertyTypeComboBox.SelectedIndex = 2;
                    break;
                default:
                    m_propertyTypeComboBox.SelectedIndex = 0;
                    break;
            }
        }

        /// <summary>
        /// Lists are offered only for editable Text properties, and disabling the list combo resets
        /// it to no list. Mandatory is disabled and cleared for Yes/No or read-only properties. For
        /// example, a read-only Number property loses both its list and its mandatory flag.
        /// </summary>
        private void PropertyTypeOrReadOnly_Changed(object sender, EventArgs e)
        {
            bool isText = m_propertyTypeComboBox.SelectedIndex == 0;
            bool isReadOnly = m_isReadOnlyPropertyCheckBox.Checked;
            bool isYesNo = m_propertyTypeComboBox.SelectedIndex == 2;

            m_propertyListComboBox.Enabled = isText && !isReadOnly;
            if (!m_propertyListComboBox.Enabled)
            {
                m_propertyListComboBox.SelectedIndex = 0;
            }

            m_isMandatoryCheckBox.Enabled = !isYesNo && !isReadOnly;
            if (isYesNo || isReadOnly)
            {
                m_isMandatoryCheckBox.Checked = false;
            }

            UpdateLinkedListControlsState();
        }


        /// <summary>
        /// Index 1 is the second bold special entry drawn in PropertyListComboBox_DrawItem, and it
        /// stands for linked lists.
        /// </summary>
        private bool IsLinkedListsSelected()
        {
            return m_propertyListComboBox.SelectedIndex == 1;
        }

        /// <summary>
        /// The linked-list input controls are enabled only when the list combo is enabled and its
        /// linked-lists entry is chosen.
        /// </summary>
        private void UpdateLinkedListControlsState()
        {
            bool linkedListsSelected = m_propertyListComboBox.Enabled && IsLinkedListsSelected();
            m_linkedListPropertyLabel.Enabled = linkedListsSelected;
            m_linkedListPropertyTextBox.Enabled = linkedListsSelected;
            m_linkedListMappingsListView.Enabled = linkedListsSelected;
            m_addLinkedListMappingButton.Enabled = linkedListsSelected;
            UpdateLinkedListMappingButtonState();
        }

        /// <summary>
        /// m_ignorePropertyEvents is raised while the hide-rule fields are reset. The editor button
        /// state is updated once after the flag is lowered.
        /// </summary>
        private void ClearHideRuleButton_Click(object sender, EventArgs e)
        {
            m_ignorePropertyEvents = true;

            m_hideIfSourceTypeComboBox.SelectedIndex = 0;
            m_hideIfPropertyNameTextBox.Text = string.Empty;
            m_hideIfOperatorComboBox.SelectedIndex = 0;
            m_hideIfValueTextBox.Text = string.Empty;
            m_hideIfSubTypeValueComboBox.SelectedIndex = 0;
            UpdateHideRuleControls();

            m_ignorePropertyEvents = false;
            UpdatePropertyEditorButtonState();
        }

        /// <summary>
        /// Source index 1 (special) shows the sub-type combo and hides the name label, name box and
        /// value box; other indices show them instead. The name label is checked for null before
        /// use.
        /// </summary>
        private void UpdateHideRuleControls()
        {
            bool special = m_hideIfSourceTypeComboBox.SelectedIndex == 1;
            if (m_hideRuleNameLabel != null)
                m_hideRuleNameLabel.Visible = !special;
            m_hideIfPropertyNameTextBox.Visible = !special;
            m_hideIfSubTypeValueComboBox.Visible = special;
            m_hideIfValueTextBox.Visible = !special;
        }
    }
}
