/*
 * Edits named value lists in the configuration dialog. The values list box holds
 * PropertyPanelListItemDefinition entries that the user adds, edits, reorders, deletes and
 * arranges into category trees, and TryCommitListEdits copies them into m_listDefinitions. Value
 * text goes through one shared multi-line dialog in which each non-blank, trimmed line becomes one
 * item. Category changes set IsCategory and ParentCategoryId: WouldCreateCategoryCycle keeps the
 * parent chain acyclic, and MoveListValueChildrenOneLevelUp reparents children when a category
 * goes away. While RefreshListValueCategoryControls rebuilds the category controls it sets
 * m_ignoreListEvents, so their change handlers don't write back to the selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PropertyTools.Configuration;

namespace PropertyTools.UI
{
    internal sealed partial class ConfigurationDialog : Form
    {
        /// <summary>
        /// Returns true when there is nothing to save or after saving, and false after a warning.
        /// The editor counts as empty when the name is blank, no list is selected and there are no
        /// values. The other failures are a blank name and a name that matches another list's name,
        /// compared case-insensitively. For example, saving a new list as "sizes" fails when
        /// "Sizes" already exists.
        /// </summary>
        private bool TryCommitListEdits(bool showSavedMessage)
        {
            var listName = m_listNameTextBox.Text?.Trim();
            // An untouched, empty editor passes without a warning, so leaving the list page does
            // nothing.
            if (string.IsNullOrWhiteSpace(listName) && !m_selectedListId.HasValue && m_listValuesListBox.Items.Count == 0)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(listName))
            {
                MessageBox.Show(this, "Please enter a list name.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            foreach (var definition in m_listDefinitions)
            {
                // The list being edited is skipped, so it can keep its own name or change only the
                // case of it.
                if (m_selectedListId.HasValue && definition.Id == m_selectedListId.Value)
                {
                    continue;
                }

                if (string.Equals(definition.Name, listName, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(this, "A list with the same name already exists.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            // Looks up the edited list by Id. If nothing is selected, or the Id is no longer
            // present, a new list is created with the next Id and a SortOrder equal to the current
            // count, which puts it last.
            PropertyPanelListDefinition list = null;
            if (m_selectedListId.HasValue)
            {
                for (int i = 0; i < m_listDefinitions.Count; i++)
                {
                    if (m_listDefinitions[i].Id == m_selectedListId.Value)
                    {
                        list = m_listDefinitions[i];
                        break;
                    }
                }
            }

            if (list == null)
            {
                list = new PropertyPanelListDefinition
                {
                    Id = m_nextListId++,
                    SortOrder = m_listDefinitions.Count,
                };
                m_listDefinitions.Add(list);
            }

            // Both collections are rebuilt from the list box on every save rather than merged.
            list.Name = listName;
            list.ListOnly = m_listOnlyCheckBox.Checked;
            list.AllowBlank = m_allowBlankCheckBox.Checked;
            // Items holds the result of Clone() for every entry, categories included. Values holds
            // only the non-category values, with null stored as an empty string. For example,
            // entries [category "Metals", "Steel", "Aluminum"] give Items 3 entries and Values
            // ["Steel", "Aluminum"].
            list.Values.Clear();
            list.Items.Clear();
            foreach (var entry in m_listValuesListBox.Items)
            {
                if (entry is PropertyPanelListItemDefinition item)
                {
                    var copy = item.Clone();
                    list.Items.Add(copy);
                    if (!copy.IsCategory)
                    {
                        list.Values.Add(copy.Value ?? string.Empty);
                    }
                }
            }

            // After the lists list is refreshed, the saved list is selected again by matching its
            // Id.
            RefreshListsList();
            for (int i = 0; i < m_listsListBox.Items.Count; i++)
            {
                if (m_listsListBox.Items[i] is PropertyPanelListDefinition shown && shown.Id == list.Id)
                {
                    m_listsListBox.SelectedIndex = i;
                    break;
                }
            }

            // The flag only decides whether focus returns to the name box; no message is shown
            // here.
            if (showSavedMessage)
            {
                m_listNameTextBox.Focus();
            }

            // The selected property, found by Id, is loaded into the editor again after its list
            // may have changed.
            if (m_selectedPropertyId.HasValue)
            {
                foreach (var property in m_propertyDefinitions)
                {
                    if (property.Id == m_selectedPropertyId.Value)
                    {
                        LoadPropertyIntoEditor(property);
                        break;
                    }
                }
            }

            UpdateListEditorButtonState();
            return true;
        }

        /// <summary>
        /// A null result means the dialog was cancelled, and nothing is added. Lines are split on
        /// any line-ending style, then trimmed, and blank lines are dropped. For example,
        /// "A\r\n\r\n B \n" adds "A" and "B".
        /// </summary>
        private void AddListValueButton_Click(object sender, EventArgs e)
        {
            var text = ShowMultiLineTextDialog("Add List Values", "Enter one value per line. You can paste from Notepad or Excel.", string.Empty);
            if (text == null)
            {
                return;
            }

            var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            int firstAddedIndex = -1;
            foreach (var line in lines)
            {
                var value = line.Trim();
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                // Records where the new entries start, so all of them, and only them, end up
                // selected. For example, with 3 existing entries, pasting 2 values selects indexes
                // 3 and 4.
                if (firstAddedIndex < 0)
                {
                    firstAddedIndex = m_listValuesListBox.Items.Count;
                }

                m_listValuesListBox.Items.Add(new PropertyPanelListItemDefinition
                {
                    Id = m_nextListItemId++,
                    Value = value,
                });
            }

            // If every pasted line was blank, the current selection is left as it is.
            if (firstAddedIndex >= 0)
            {
                m_listValuesListBox.ClearSelected();
                for (int i = firstAddedIndex; i < m_listValuesListBox.Items.Count; i++)
                {
                    m_listValuesListBox.SetSelected(i, true);
                }
            }

            UpdateListEditorButtonState();
        }

        /// <summary>
        /// Builds a modal, resizable text dialog styled with the current theme colors. It returns
        /// the text box contents when OK is pressed and null for Cancel or close. The layout has
        /// three rows: the instructions size to fit, the text box fills the remaining space, and a
        /// 44-pixel row holds the buttons.
        /// </summary>
        private string ShowMultiLineTextDialog(string title, string instructions, string initialText)
        {
            using (var dialog = new Form
            {
                Width = 460,
                Height = 340,
                MinimumSize = new Size(320, 240),
                FormBorderStyle = FormBorderStyle.Sizable,
                Text = title,
                StartPosition = FormStartPosition.CenterParent,
                ShowIcon = false,
                ShowInTaskbar = false,
            })
            {
                var layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 3,
                    Padding = new Padding(10),
                };
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));

                // The maximum width of 440 wraps long instructions; the height of 0 leaves their
                // height unlimited.
                var instructionsLabel = new Label
                {
                    Text = instructions,
                    AutoSize = true,
                    MaximumSize = new Size(440, 0),
                    Margin = new Padding(0, 0, 0, 6),
                };

                // Because AcceptsReturn is set, Enter inserts a new line in the text box instead
                // of pressing OK.
                var textBox = new TextBox
                {
                    Multiline = true,
                    Dock = DockStyle.Fill,
                    ScrollBars = ScrollBars.Vertical,
                    AcceptsReturn = true,
                    Text = initialText,
                    Margin = new Padding(0),
                };

                var buttonPanel = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.RightToLeft,
                    Dock = DockStyle.Fill,
                    WrapContents = false,
                    Padding = new Padding(0, 6, 0, 0),
                };

                var cancelButton = new Button
                {
                    Text = "Cancel",
                    Width = 80,
                    Height = 28,
                    DialogResult = DialogResult.Cancel,
                };

                var okButton = new Button
                {
                    Text = "OK",
                    Width = 80,
                    Height = 28,
                    DialogResult = DialogResult.OK,
                };

                // With the right-to-left flow, the first control added (Cancel) sits at the far
                // right and OK sits to its left.
                buttonPanel.Controls.Add(cancelButton);
                buttonPanel.Controls.Add(okButton);

                dialog.BackColor = m_currentColors.Background;
                dialog.ForeColor = m_currentColors.ForegroundText;
                layout.BackColor = m_currentColors.Background;
                instructionsLabel.ForeColor = m_currentColors.LabelText;
                textBox.BackColor = m_currentColors.TextBoxBackground;
                textBox.ForeColor = m_currentColors.TextBoxForeground;
                buttonPanel.BackColor = m_currentColors.Background;
                ApplyThemeToButton(okButton);
                ApplyThemeToButton(cancelButton);

                layout.Controls.Add(instructionsLabel, 0, 0);
                layout.Controls.Add(textBox, 0, 1);
                layout.Controls.Add(buttonPanel, 0, 2);
                dialog.Controls.Add(layout);
                dialog.AcceptButton = okButton;
                // Esc closes the dialog with Cancel, which makes the method return null.
                dialog.CancelButton = cancelButton;
                // Moves the caret to the end with nothing selected, so initial text isn't replaced
                // by the first keystroke.
                dialog.Shown += (_, _) =>
                {
                    textBox.Focus();
                    textBox.SelectionStart = textBox.Text.Length;
                    textBox.SelectionLength = 0;
                };

                // The text is read before the using block disposes the dialog.
                return dialog.ShowDialog(this) == DialogResult.OK ? textBox.Text : null;
            }
        }

        /// <summary>
        /// Indices are processed from highest to lowest, so removing one entry doesn't shift the
        /// indices still waiting to be removed.
        /// </summary>
        private void DeleteListValueButton_Click(object sender, EventArgs e)
        {
            var indices = m_listValuesListBox.SelectedIndices.Cast<int>().OrderByDescending(i => i).ToList();
            if (indices.Count == 0)
            {
                return;
            }

            // Every deleted category's children are reparented before anything is removed, because
            // MoveListValueChildrenOneLevelUp reads the category's own parent from the list box.
            // For example, in A > B > C, deleting B leaves C under A.
            foreach (var index in indices)
            {
                if (m_listValuesListBox.Items[index] is PropertyPanelListItemDefinition item && item.IsCategory)
                {
                    MoveListValueChildrenOneLevelUp(item.Id);
                }
            }

            foreach (var index in indices)
            {
                m_listValuesListBox.Items.RemoveAt(index);
            }

            RefreshListValueCategoryControls();
            UpdateListValuesButtonState();
        }

        private void MoveListValueUpButton_Click(object sender, EventArgs e)
        {
            MoveSelectedListValues(-1);
        }

        private void MoveListValueDownButton_Click(object sender, EventArgs e)
        {
            MoveSelectedListValues(1);
        }

        /// <summary>
        /// The selected values are joined top to bottom, one per line, and the edited lines are
        /// matched back by position.
        /// </summary>
        private void EditListValueButton_Click(object sender, EventArgs e)
        {
            var indices = m_listValuesListBox.SelectedIndices.Cast<int>().OrderBy(i => i).ToList();
            if (indices.Count == 0)
            {
                return;
            }

            var initialText = string.Join(
                Environment.NewLine,
                indices.Select(i => (m_listValuesListBox.Items[i] as PropertyPanelListItemDefinition)?.Value ?? string.Empty));
            var text = ShowMultiLineTextDialog(
                "Edit List Values",
                indices.Count == 1
                    ? "Edit the value:"
                    : $"Edit {indices.Count} values (one per line). Lines are matched back to the original selection in order.",
                initialText);
            if (text == null)
            {
                return;
            }

            // Blank lines are dropped, so clearing a line doesn't clear a value; the remaining
            // lines move up to fill its place.
            var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)
                .Select(l => l.Trim())
                .Where(l => !string.IsNullOrEmpty(l))
                .ToArray();

            // Any selected entries beyond the number of lines keep their old values and are not
            // deleted.
            int matchedCount = Math.Min(indices.Count, lines.Length);
            for (int i = 0; i < matchedCount; i++)
            {
                if (m_listValuesListBox.Items[indices[i]] is PropertyPanelListItemDefinition item)
                {
                    item.Value = lines[i];
                }
            }

            // Extra lines become new entries inserted right after the last selected entry. For
            // example, selecting 2 entries and entering 3 lines updates both and inserts the third
            // line after the second entry.
            int insertIndex = indices[indices.Count - 1] + 1;
            for (int i = matchedCount; i < lines.Length; i++)
            {
                m_listValuesListBox.Items.Insert(insertIndex++, new PropertyPanelListItemDefinition
                {
                    Id = m_nextListItemId++,
                    Value = lines[i],
                });
            }

            // Changing item.Value alone doesn't change the displayed text, so the list box is
            // asked to re-read each entry.
            RefreshListValuesListBoxDisplay();
            UpdateListEditorButtonState();
        }

        private void ListValuesListBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Plain Up or Down collapses a multi-selection to the single entry one step from
            // SelectedIndex. At either end the selection stays as it is. Shift and Ctrl
            // combinations are left to the list box's default handling.
            if ((e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) && !e.Shift && !e.Control)
            {
                int current = m_listValuesListBox.SelectedIndex;
                int target = e.KeyCode == Keys.Up ? current - 1 : current + 1;
                if (target >= 0 && target < m_listValuesListBox.Items.Count)
                {
                    m_listValuesListBox.ClearSelected();
                    m_listValuesListBox.SelectedIndex = target;
                }

                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            // Enter and F2 open the edit dialog. The key is consumed even when nothing is
            // selected.
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.F2)
            {
                if (m_listValuesListBox.SelectedIndices.Count > 0)
                {
                    EditListValueButton_Click(sender, EventArgs.Empty);
                }

                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        private void ListValuesContextMenu_Opening(object sender, CancelEventArgs e)
        {
            int selectedCount = m_listValuesListBox.SelectedIndices.Count;
            m_editListValueMenuItem.Enabled = selectedCount > 0;
            m_deleteListValueMenuItem.Enabled = selectedCount > 0;
        }

        /// <summary>
        /// The checkbox state is applied to every selected entry. Turning a category into a plain
        /// value passes its children up to its own parent, so no entry points to a non-category.
        /// </summary>
        private void ListValueCategoryCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (m_ignoreListEvents)
            {
                return;
            }

            bool isCategory = m_listValueCategoryCheckBox.Checked;
            foreach (var selected in m_listValuesListBox.SelectedItems)
            {
                if (selected is PropertyPanelListItemDefinition item)
                {
                    item.IsCategory = isCategory;
                    if (!item.IsCategory)
                    {
                        MoveListValueChildrenOneLevelUp(item.Id);
                    }
                }
            }

            RefreshListValueCategoryControls();
            RefreshListValuesListBoxDisplay();
            UpdateListEditorButtonState();
        }

        /// <summary>
        /// The "No category" option is a plain string, so the cast gives null and clears the
        /// parent.
        /// </summary>
        private void ListValueSubItemToComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (m_ignoreListEvents || m_listValuesListBox.SelectedItems.Count == 0)
            {
                return;
            }

            var category = m_listValueSubItemToComboBox.SelectedItem as CategoryComboItem;
            int? parentId = category == null ? (int?)null : category.Id;
            foreach (var selected in m_listValuesListBox.SelectedItems)
            {
                if (selected is PropertyPanelListItemDefinition item)
                {
                    // An entry is skipped if it would become its own parent or part of a cycle;
                    // the other selected entries are still updated.
                    if (parentId.HasValue && (item.Id == parentId.Value || WouldCreateCategoryCycle(item, parentId.Value)))
                    {
                        continue;
                    }

                    item.ParentCategoryId = parentId;
                }
            }

            RefreshListValuesListBoxDisplay();
            UpdateListEditorButtonState();
        }

        /// <summary>
        /// Rebuilds the category checkbox and parent combo from the selection. Both controls
        /// reflect only SelectedItem, the first selected entry. The guard flag stops the Checked
        /// and SelectedIndex assignments from running their handlers and writing to the selection.
        /// It is reset in finally, so an exception can't leave the handlers disabled.
        /// </summary>
        private void RefreshListValueCategoryControls()
        {
            m_ignoreListEvents = true;
            try
            {
                var selectedItem = m_listValuesListBox.SelectedItem as PropertyPanelListItemDefinition;
                bool hasSelection = m_listValuesListBox.SelectedItems.Count > 0;
                m_listValueCategoryCheckBox.Enabled = hasSelection;
                m_listValueCategoryCheckBox.Checked = selectedItem?.IsCategory ?? false;
                m_listValueSubItemToLabel.Enabled = hasSelection;
                m_listValueSubItemToComboBox.Enabled = hasSelection;

                m_listValueSubItemToComboBox.BeginUpdate();
                m_listValueSubItemToComboBox.Items.Clear();
                m_listValueSubItemToComboBox.Items.Add("No category");
                IReadOnlyList<PropertyPanelListItemDefinition> items = GetListEditorItems();
                foreach (var item in items)
                {
                    if (!item.IsCategory)
                    {
                        continue;
                    }

                    // Leaves out the selected entry itself and every category that would create a
                    // cycle, that is, its descendants.
                    if (item.Id == selectedItem?.Id || WouldCreateCategoryCycle(selectedItem, item.Id))
                    {
                        continue;
                    }

                    m_listValueSubItemToComboBox.Items.Add(new CategoryComboItem(item.Id, GetListItemDisplayText(item, items).TrimStart()));
                }

                // Defaults to "No category" at index 0. The search starts at 1 to skip that string
                // entry. A parent that isn't offered also falls back to index 0.
                int selectedIndex = 0;
                if (selectedItem != null && selectedItem.ParentCategoryId.HasValue)
                {
                    for (int i = 1; i < m_listValueSubItemToComboBox.Items.Count; i++)
                    {
                        if (m_listValueSubItemToComboBox.Items[i] is CategoryComboItem option
                            && option.Id == selectedItem.ParentCategoryId.Value)
                        {
                            selectedIndex = i;
                            break;
                        }
                    }
                }

                m_listValueSubItemToComboBox.SelectedIndex = selectedIndex;
                m_listValueSubItemToComboBox.EndUpdate();
            }
            finally
            {
                m_ignoreListEvents = false;
            }
        }

        /// <summary>
        /// Returns a new list of the typed entries in list box order, skipping entries of any other
        /// type. Callers can change ParentCategoryId on these entries while they loop over the
        /// list.
        /// </summary>
        private List<PropertyPanelListItemDefinition> GetListEditorItems()
        {
            var items = new List<PropertyPanelListItemDefinition>(m_listValuesListBox.Items.Count);
            foreach (var entry in m_listValuesListBox.Items)
            {
                if (entry is PropertyPanelListItemDefinition item)
                {
                    items.Add(item);
                }
            }

            return items;
        }

        /// <summary>
        /// Gives the category's direct children the category's own parent; grandchildren stay under
        /// their current parents. If categoryId isn't found, the parent stays null and the children
        /// become top-level. For example, in A &gt; B &gt; {C, D}, calling this for B puts C and D
        /// under A.
        /// </summary>
        private void MoveListValueChildrenOneLevelUp(int categoryId)
        {
            int? grandParentId = null;
            foreach (var item in GetListEditorItems())
            {
                if (item.Id == categoryId)
                {
                    grandParentId = item.ParentCategoryId;
                    break;
                }
            }

            foreach (var item in GetListEditorItems())
            {
                if (item.ParentCategoryId == categoryId)
                {
                    item.ParentCategoryId = grandParentId;
                }
            }
        }

        /// <summary>
        /// Walks up the parent chain from the proposed parent and returns true if it reaches
        /// selectedItem. A non-category can't have children, so it never causes a cycle. The walk
        /// stops at a missing or non-category parent, and the visited set ends loops already
        /// present in the data. For example, with A &gt; B, proposing B as A's parent goes B, then
        /// A, and returns true.
        /// </summary>
        private bool WouldCreateCategoryCycle(PropertyPanelListItemDefinition selectedItem, int proposedParentCategoryId)
        {
            if (selectedItem == null || !selectedItem.IsCategory)
            {
                return false;
            }

            int selectedId = selectedItem.Id;
            int? parentId = proposedParentCategoryId;
            var visited = new HashSet<int>();
            IReadOnlyList<PropertyPanelListItemDefinition> items = GetListEditorItems();
            while (parentId.HasValue && visited.Add(parentId.Value))
            {
                if (parentId.Value == selectedId)
                {
                    return true;
                }

                var parent = items.FirstOrDefault(item => item.Id == parentId.Value && item.IsCategory);
                parentId = parent?.ParentCategoryId;
            }

            return false;
        }

        /// <summary>
        /// Assigning each entry back to its own slot makes the list box read its display text
        /// again. BeginUpdate holds off repainting until every entry is done.
        /// </summary>
        private void RefreshListValuesListBoxDisplay()
        {
            m_listValuesListBox.BeginUpdate();
            for (int i = 0; i < m_listValuesListBox.Items.Count; i++)
            {
                var item = m_listValuesListBox.Items[i];
                m_listValuesListBox.Items[i] = item;
            }

            m_listValuesListBox.EndUpdate();
        }

        /// <summary>
        /// Moves the whole selection one step, or does nothing if any selected entry is already at
        /// the edge it would move past. A non-contiguous selection is taken out and put back as one
        /// block. For example, in [a,b,c,d,e,f] with c and e selected, moving down gives
        /// [a,b,d,c,e,f] with indexes 3 and 4 selected.
        /// </summary>
        private void MoveSelectedListValues(int direction)
        {
            var indices = m_listValuesListBox.SelectedIndices.Cast<int>().OrderBy(i => i).ToList();
            if (indices.Count == 0)
            {
                return;
            }

            if (direction < 0 && indices[0] == 0)
            {
                return;
            }

            if (direction > 0 && indices[indices.Count - 1] == m_listValuesListBox.Items.Count - 1)
            {
                return;
            }

            var movedItems = indices.Select(i => m_listValuesListBox.Items[i]).ToList();
            foreach (var index in indices.OrderByDescending(i => i))
            {
                m_listValuesListBox.Items.RemoveAt(index);
            }

            // Moving down inserts one place after the first selected index, and moving up inserts
            // one place before it. Both positions are measured after the selected entries are
            // removed.
            int insertIndex = direction > 0 ? indices[0] + 1 : indices[0] + direction;
            for (int i = 0; i < movedItems.Count; i++)
            {
                m_listValuesListBox.Items.Insert(insertIndex + i, movedItems[i]);
            }

            m_listValuesListBox.ClearSelected();
            for (int i = 0; i < movedItems.Count; i++)
            {
                m_listValuesListBox.SetSelected(insertIndex + i, true);
            }

            UpdateListValuesButtonState();
        }

        /// <summary>
        /// The short-circuit &amp;&amp; keeps indices[0] and indices[count - 1] from being read
        /// when nothing is selected.
        /// </summary>
        private void UpdateListValuesButtonState()
        {
            var indices = m_listValuesListBox.SelectedIndices.Cast<int>().OrderBy(i => i).ToList();
            int count = indices.Count;
            bool hasSelection = count > 0;
            m_moveListValueUpButton.Enabled = hasSelection && indices[0] > 0;
            m_moveListValueDownButton.Enabled = hasSelection && indices[count - 1] < m_listValuesListBox.Items.Count - 1;
            m_editListValueButton.Enabled = hasSelection;
            m_deleteListValueButton.Enabled = hasSelection;
            m_moveListValueUpButton.Invalidate();
            m_moveListValueDownButton.Invalidate();
            UpdateListEditorButtonState();
        }

        /// <summary>
        /// The combo entries are the display strings themselves. Index 0 is the document-settings
        /// option and is selected by default. The Select methods below find entries by the same
        /// ToDisplayString text.
        /// </summary>
        private void PopulateMassDisplayOptions()
        {
            m_massUnitComboBox.Items.Clear();
            m_massPrecisionComboBox.Items.Clear();

            m_massUnitComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayUnitOption.DocumentSettings));
            m_massUnitComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayUnitOption.Lbmass));
            m_massUnitComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayUnitOption.Slug));
            m_massUnitComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayUnitOption.Gram));
            m_massUnitComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayUnitOption.Kilogram));

            m_massPrecisionComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayPrecisionOption.DocumentSettings));
            m_massPrecisionComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayPrecisionOption.Zero));
            m_massPrecisionComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayPrecisionOption.One));
            m_massPrecisionComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayPrecisionOption.Two));
            m_massPrecisionComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayPrecisionOption.Three));
            m_massPrecisionComboBox.Items.Add(MassDisplayOptions.ToDisplayString(MassDisplayPrecisionOption.Four));

            m_massUnitComboBox.SelectedIndex = 0;
            m_massPrecisionComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Selects an option by its display string. If no entry ends up selected, it falls back to
        /// the first entry.
        /// </summary>
        private void SelectMassUnitOption(MassDisplayUnitOption option)
        {
            var displayText = MassDisplayOptions.ToDisplayString(option);
            m_massUnitComboBox.SelectedItem = displayText;
            if (m_massUnitComboBox.SelectedIndex < 0 && m_massUnitComboBox.Items.Count > 0)
            {
                m_massUnitComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Works the same way as SelectMassUnitOption, but for the precision combo.
        /// </summary>
        private void SelectMassPrecisionOption(MassDisplayPrecisionOption option)
        {
            var displayText = MassDisplayOptions.ToDisplayString(option);
            m_massPrecisionComboBox.SelectedItem = displayText;
            if (m_massPrecisionComboBox.SelectedIndex < 0 && m_massPrecisionComboBox.Items.Count > 0)
            {
                m_massPrecisionComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Both combos get the same option objects. The default entry comes first, with a null
        /// group Id.
        /// </summary>
        private void PopulateTooltipGroupOptions(IReadOnlyList<PropertyPanelGroupDefinition> propertyGroups)
        {
            m_hoverPropertyGroupComboBox.Items.Clear();
            m_thicknessTooltipGroupComboBox.Items.Clear();

            var defaultOption = new TooltipGroupOption(null, "Default properties", "Default properties");
            m_hoverPropertyGroupComboBox.Items.Add(defaultOption);
            m_thicknessTooltipGroupComboBox.Items.Add(defaultOption);

            foreach (var group in propertyGroups)
            {
                var option = new TooltipGroupOption(group.Id, group.Name, group.Name);
                m_hoverPropertyGroupComboBox.Items.Add(option);
                m_thicknessTooltipGroupComboBox.Items.Add(option);
            }
        }

        /// <summary>
        /// With an Id, the option is matched by Id only. Without one, it is matched by name,
        /// ignoring case, and a null name means "Default properties". If nothing matches, including
        /// an Id that isn't listed, the first entry is selected.
        /// </summary>
        private static void SelectTooltipGroupOption(ComboBox comboBox, int? selectedGroupId, string selectedGroupName)
        {
            foreach (var entry in comboBox.Items)
            {
                if (!(entry is TooltipGroupOption option))
                {
                    continue;
                }

                if (selectedGroupId.HasValue && option.GroupId == selectedGroupId.Value)
                {
                    comboBox.SelectedItem = option;
                    return;
                }

                if (!selectedGroupId.HasValue
                    && string.Equals(option.GroupName, selectedGroupName ?? "Default properties", StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = option;
                    return;
                }
            }

            if (comboBox.Items.Count > 0)
            {
                comboBox.SelectedIndex = 0;
            }
        }
    }
}
