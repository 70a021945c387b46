/*
 * Builds the module settings tabs and the module enable checkboxes for the configuration dialog,
 * and runs the editor for the property definition list. Module pages each become a header button
 * and a hidden content panel, tracked in m_moduleTabs. Property definitions live in
 * m_propertyDefinitions, where list position is the saved order. m_selectedPropertyId ties the
 * list box selection to the editor fields. m_ignorePropertyEvents stops the button-state code from
 * running while the editor fills in fields, so it must be cleared before the final
 * UpdatePropertyEditorButtonState call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PropertyTools.Configuration;
using Double = System.Double;
using Exception = System.Exception;
using Rectangle = System.Drawing.Rectangle;
using PropertyTools.Modules;
using PropertyTools.Utilities;
using String = System.String;
using Color = System.Drawing.Color;
using SystemColors = System.Drawing.SystemColors;

namespace PropertyTools.UI
{
    internal sealed partial class ConfigurationDialog : Form
    {
        /// <summary>
        /// Each module is handled inside its own try, so a module that throws is logged and skipped
        /// without stopping the rest. A module whose CreateSettingsPage returns null gets no tab
        /// and no extra tabs. The modules section is built at the end even when modules is null.
        /// </summary>
        private void InitializeModuleTabs(IReadOnlyList<IPropertyToolsModule> modules, IReadOnlyList<ModuleMetadata> allModuleInfos, Action<string> progressCallback = null)
        {
            if (modules != null)
            {
                foreach (var module in modules)
                {
                    try
                    {
                        progressCallback?.Invoke($"Loading {module.DisplayName} tab…");
                        var settingsPage = module.CreateSettingsPage();
                        if (settingsPage == null)
                            continue;

                        // The disable decision is made once per module and also applies to that
                        // module's extra tabs.
                        var disable = m_disableNonLicensedModuleSettings && IsNonLicensedModule(module.ModuleId);
                        RegisterModuleTab(module.ModuleId, module.DisplayName, settingsPage, disable);

                        // Extra tabs from modules implementing IModuleWithExtraSettingsTabs
                        if (module is IModuleWithExtraSettingsTabs multiModule)
                        {
                            IReadOnlyList<ExtraSettingsTab> extraTabs;
                            // A null result counts as no extra tabs. A failure here is logged on
                            // its own, so the module's main tab, already registered, stays in
                            // place.
                            try { extraTabs = multiModule.CreateExtraSettingsTabs() ?? Array.Empty<ExtraSettingsTab>(); }
                            catch (Exception ex) { PropertyToolsLog.Write(nameof(ConfigurationDialog), $"Module '{module.ModuleId}' extra tabs query failed.", ex); extraTabs = Array.Empty<ExtraSettingsTab>(); }
                            for (var i = 0; i < extraTabs.Count; i++)
                            {
                                var extra = extraTabs[i];
                                // Entries with no page or a blank label are skipped, but i still
                                // advances, so keys keep the original position: skipping entry 0
                                // gives the next one the key "Mod::extra::1".
                                if (extra?.SettingsPage == null || string.IsNullOrWhiteSpace(extra.DisplayLabel))
                                    continue;
                                var key = $"{module.ModuleId}::extra::{i}";
                                RegisterModuleTab(key, extra.DisplayLabel, extra.SettingsPage, disable);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // If the exception comes after RegisterModuleTab, the main tab is not
                        // rolled back.
                        PropertyToolsLog.Write(nameof(ConfigurationDialog), $"Module '{module.ModuleId}' settings page failed to load.", ex);
                    }
                }
            }

            InitializeModulesSection(allModuleInfos);
        }

        /// <summary>
        /// Pairs a header button with a content panel that starts hidden, and records both with the
        /// key and page in m_moduleTabs. A licence-disabled page is still added, but its page
        /// control is disabled.
        /// </summary>
        private void RegisterModuleTab(string tabKey, string tabLabel, Control settingsPage, bool licenceDisabled)
        {
            // Create header button
            var button = new Button();
            ConfigureTabButton(button, tabKey);
            button.Text = tabLabel;
            m_moduleTabHeaderPanel.Controls.Add(button);
            // The header strip becomes visible once the first tab is registered.
            m_moduleTabHeaderPanel.Visible = true;

            // Create content panel
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = Padding.Empty,
                Margin = Padding.Empty,
                Visible = false
            };
            settingsPage.Dock = DockStyle.Fill;
            if (licenceDisabled)
                settingsPage.Enabled = false;
            panel.Controls.Add(settingsPage);
            m_tabContentPanel.Controls.Add(panel);

            // Wire up tracking
            m_moduleTabs.Add((tabKey, button, panel, settingsPage));
        }

        /// <summary>
        /// Adds one checkbox per module to a group box on the General tab. On null or empty input
        /// it returns before creating the group box, so m_modulesGroupBox is left as it was.
        /// </summary>
        private void InitializeModulesSection(IReadOnlyList<ModuleMetadata> allModuleInfos)
        {
            if (allModuleInfos == null || allModuleInfos.Count == 0)
                return;

            m_modulesGroupBox = new GroupBox
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Text = "Modules",
                Padding = new Padding(8, 8, 8, 8),
                Margin = new Padding(0, 16, 0, 0)
            };

            // Content inside the groupbox
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            var allRow = 0;

            foreach (var info in allModuleInfos)
            {
                try
                {
                    table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                    // Checkboxes start checked. Only the unlicensed branch below changes that
                    // here.
                    var checkBox = new CheckBox
                    {
                        AutoSize = true,
                        Checked = true,
                        Text = info.DisplayName,
                        Margin = new Padding(0, 0, 0, 4),
                        AccessibleName = $"Enable {info.DisplayName} module",
                        AccessibleDescription = $"When checked, the {info.DisplayName} module is loaded. Requires Inventor restart to take effect."
                    };

                    var unlicensed = false;
                    // Uses the same case-insensitive match as IsNonLicensedModule.
                    foreach (var nLic in m_nonLicensedModuleIds)
                    {
                        if (string.Equals(nLic, info.ModuleId, StringComparison.OrdinalIgnoreCase))
                        {
                            unlicensed = true;
                            break;
                        }
                    }

                    // An unlicensed module is forced off and locked, and its label is marked so
                    // the user sees why.
                    if (unlicensed)
                    {
                        checkBox.Checked = false;
                        checkBox.Enabled = false;
                        checkBox.Text = $"{info.DisplayName}  (not licensed)";
                    }

                    table.Controls.Add(checkBox, 0, allRow++);

                    // A repeated ModuleId replaces the earlier map entry, leaving the earlier
                    // checkbox in the table but no longer tracked.
                    m_moduleEnabledCheckBoxes[info.ModuleId] = checkBox;
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write(nameof(ConfigurationDialog), $"Module '{info.ModuleId}' could not be added to modules section.", ex);
                }
            }

            // Add table to groupbox
            m_modulesGroupBox.Controls.Add(table);

            // Add groupbox to General tab
            m_generalTabPage.Controls.Add(m_modulesGroupBox);
        }

        /// <summary>
        /// Linear case-insensitive scan. Returns false when the non-licensed list is empty.
        /// </summary>
        private bool IsNonLicensedModule(string moduleId)
        {
            foreach (var nLic in m_nonLicensedModuleIds)
            {
                if (string.Equals(nLic, moduleId, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces the working list with clones of the catalog's merged definitions, skipping
        /// nulls. It then sorts, renumbers and picks the next free ID before refreshing the UI.
        /// </summary>
        private void LoadPropertyDefinitions(IReadOnlyList<PropertyPanelPropertyDefinition> propertyDefinitions)
        {
            m_propertyDefinitions.Clear();

            var specialDefinitions = SpecialPropertyCatalog.CreatePropertyListDefinitions(propertyDefinitions);
            if (specialDefinitions != null)
            {
                foreach (var definition in specialDefinitions)
                {
                    if (definition == null)
                        continue;

                    m_propertyDefinitions.Add(definition.Clone());
                }
            }

            // Sorts by SortOrder, with Id as tie-breaker. For example, (SortOrder 5, Id 3), (5,
            // 1), (2, 9) become Id 9, Id 1, Id 3.
            m_propertyDefinitions.Sort((left, right) =>
            {
                var result = left.SortOrder.CompareTo(right.SortOrder);
                return result != 0 ? result : left.Id.CompareTo(right.Id);
            });

            // Renumbers to 0..n-1 to close gaps, so stored orders 2, 5, 5 become 0, 1, 2.
            for (var i = 0; i < m_propertyDefinitions.Count; i++)
                m_propertyDefinitions[i].SortOrder = i;

            // The next ID is one past the largest ID, never below 1, and reserved catalog IDs are
            // stepped over. IDs 3 and 7 give 8, or 9 if 8 is reserved.
            m_nextPropertyId = 1;
            foreach (var definition in m_propertyDefinitions)
                m_nextPropertyId = Math.Max(m_nextPropertyId, definition.Id + 1);
            while (SpecialPropertyCatalog.IsReservedId(m_nextPropertyId))
                m_nextPropertyId++;

            // The list is refreshed before the editor is cleared, and the clear also drops any
            // list selection.
            RefreshPropertyList();
            ClearPropertyEditor(clearListSelection: true);
        }

        /// <summary>
        /// Returns clones in current list order with SortOrder rewritten to the index, so the list
        /// position is what gets saved. The working definitions keep their own SortOrder.
        /// </summary>
        private IReadOnlyList<PropertyPanelPropertyDefinition> BuildPropertyDefinitionsForSave()
        {
            var propertyDefinitions = new List<PropertyPanelPropertyDefinition>(m_propertyDefinitions.Count);

            for (var i = 0; i < m_propertyDefinitions.Count; i++)
            {
                var definition = m_propertyDefinitions[i].Clone();
                definition.SortOrder = i;
                propertyDefinitions.Add(definition);
            }

            return propertyDefinitions;
        }

        /// <summary>
        /// Uses the trimmed DisplayName, falling back to the trimmed Name. The ID is appended only
        /// when another definition shares the display name: two "Part Number" entries with Ids 4
        /// and 12 show "Part Number (ID: 4)" and "Part Number (ID: 12)". A label taken from Name
        /// never gets the suffix, because the duplicate check returns false for an empty
        /// DisplayName.
        /// </summary>
        private string GetPropertyDisplayText(PropertyPanelPropertyDefinition definition)
        {
            if (definition == null)
            {
                return string.Empty;
            }

            var label = definition.DisplayName?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(label))
            {
                label = definition.Name?.Trim() ?? string.Empty;
            }

            return HasDuplicatePropertyDisplayName(definition)
                ? $"{label} (ID: {definition.Id})"
                : label;
        }

        /// <summary>
        /// Counts trimmed, case-insensitive matches across the whole list, the definition itself
        /// included, so the second match means a duplicate. "Part No" and "part no " match.
        /// </summary>
        private bool HasDuplicatePropertyDisplayName(PropertyPanelPropertyDefinition definition)
        {
            if (definition == null)
            {
                return false;
            }

            var displayName = definition.DisplayName?.Trim();
            if (string.IsNullOrEmpty(displayName))
            {
                return false;
            }

            var matches = 0;
            foreach (var item in m_propertyDefinitions)
            {
                if (!string.Equals(item.DisplayName?.Trim(), displayName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                matches++;
                if (matches > 1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the list box, then reselects by Id rather than by index, because the displayed
        /// order can differ from stored order. The full list is also passed to the document
        /// category control.
        /// </summary>
        private void RefreshPropertyList()
        {
            // -1 serves as the "nothing selected" marker. When no item matches, SelectedIndex -1
            // clears the selection.
            var currentId = m_selectedPropertyId ?? -1;
            var displayItems = GetDisplayOrderedList();

            m_propertyListBox.BeginUpdate();
            m_propertyListBox.Items.Clear();
            foreach (var definition in displayItems)
            {
                m_propertyListBox.Items.Add(definition);
            }
            m_propertyListBox.EndUpdate();

            var selectedIndex = -1;
            for (var i = 0; i < displayItems.Count; i++)
            {
                if (displayItems[i].Id == currentId)
                {
                    selectedIndex = i;
                    break;
                }
            }

            m_propertyListBox.SelectedIndex = selectedIndex;
            m_docCategoryControl.SetAvailableProperties(m_propertyDefinitions);
            UpdatePropertyListButtonState();
        }

        /// <summary>
        /// With more than 10 definitions the list shows a new list sorted by display text. With 10
        /// or fewer it shows the working list itself, in stored order.
        /// </summary>
        private IReadOnlyList<PropertyPanelPropertyDefinition> GetDisplayOrderedList()
        {
            if (m_propertyDefinitions.Count > 10)
            {
                return m_propertyDefinitions
                    .OrderBy(d => GetPropertyDisplayText(d), StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            return m_propertyDefinitions;
        }

        /// <summary>
        /// The list box shows the same text as GetPropertyDisplayText, including the duplicate ID
        /// suffix.
        /// </summary>
        private void PropertyListBox_Format(object sender, ListControlConvertEventArgs e)
        {
            if (e.ListItem is PropertyPanelPropertyDefinition definition)
            {
                e.Value = GetPropertyDisplayText(definition);
            }
        }

        /// <summary>
        /// Reordering is allowed only at 10 definitions or fewer. Above that the list box shows a
        /// sorted copy, and its indexes no longer match positions in m_propertyDefinitions.
        /// </summary>
        private void UpdatePropertyListButtonState()
        {
            var selectedIndex = m_propertyListBox.SelectedIndex;
            var hasSelection = selectedIndex >= 0 && selectedIndex < m_propertyDefinitions.Count;
            var canReorder = m_propertyDefinitions.Count <= 10;
            var isSpecialSelection = hasSelection && IsSpecialPropertyDefinition(m_propertyListBox.SelectedItem as PropertyPanelPropertyDefinition);

            // Special definitions cannot be moved, deleted or duplicated. Up is off at the first
            // row and down at the last.
            m_movePropertyUpButton.Enabled = hasSelection && selectedIndex > 0 && canReorder && !isSpecialSelection;
            m_movePropertyDownButton.Enabled = hasSelection && selectedIndex < m_propertyDefinitions.Count - 1 && canReorder && !isSpecialSelection;
            m_deletePropertyMenuItem.Enabled = hasSelection && !isSpecialSelection;
            m_duplicatePropertyMenuItem.Enabled = hasSelection && !isSpecialSelection;
        }

        /// <summary>
        /// Prepares the editor for a new property with no selected ID. Unlike ClearPropertyEditor,
        /// it leaves the hide rule fields and tooltip as they are.
        /// </summary>
        private void BeginNewPropertyEdit()
        {
            m_ignorePropertyEvents = true;
            m_selectedPropertyId = null;
            m_propertyListBox.ClearSelected();

            m_propertyIdTextBox.Text = string.Empty;
            m_propertyNameTextBox.Text = string.Empty;
            m_propertyDisplayNameTextBox.Text = string.Empty;
            m_isCustomPropertyCheckBox.Checked = false;
            m_isReadOnlyPropertyCheckBox.Checked = false;
            m_isMandatoryCheckBox.Checked = false;

            SetSelectedPropertyType(PropertyPanelPropertyType.Text);
            // Index 0 means no list; LoadPropertyIntoEditor picks it for a definition with neither
            // ListId nor linked lists. Index 1 is linked lists, and higher indexes are list
            // definitions.
            m_propertyListComboBox.SelectedIndex = 0;

            m_linkedListPropertyTextBox.Text = string.Empty;
            m_linkedListMappingsListView.Items.Clear();

            PropertyTypeOrReadOnly_Changed(this, EventArgs.Empty);
            UpdatePropertyListButtonState();
            // The flag is cleared before the button update, because
            // UpdatePropertyEditorButtonState returns early while it is set.
            m_ignorePropertyEvents = false;
            UpdatePropertyEditorButtonState();

            m_propertyNameTextBox.Focus();
        }

        /// <summary>
        /// Shared handler for editor field changes: it re-applies the type and read-only dependent
        /// state, then the save and cancel buttons.
        /// </summary>
        private void PropertyEditor_Changed(object sender, EventArgs e)
        {
            PropertyTypeOrReadOnly_Changed(this, EventArgs.Empty);
            UpdatePropertyEditorButtonState();
        }

        private void ListEditor_Changed(object sender, EventArgs e)
        {
            UpdateListEditorButtonState();
        }

        private void UpdatePropertyEditorButtonState()
        {
            // Skipped during bulk field loads. Callers run it again after clearing the flag.
            if (m_ignorePropertyEvents)
            {
                return;
            }

            var hasPendingChanges = HasPendingPropertyChanges();
            m_savePropertyButton.Enabled = hasPendingChanges;
            m_cancelPropertyButton.Enabled = hasPendingChanges;
        }

        /// <summary>
        /// Compares the editor fields with the selected definition. Save and Cancel are enabled
        /// only when this returns true.
        /// </summary>
        private bool HasPendingPropertyChanges()
        {
            var name = m_propertyNameTextBox.Text.Trim();
            var displayName = m_propertyDisplayNameTextBox.Text.Trim();
            var isCustom = m_isCustomPropertyCheckBox.Checked;
            var isReadOnly = m_isReadOnlyPropertyCheckBox.Checked;
            var isMandatory = m_isMandatoryCheckBox.Checked;
            var type = GetSelectedPropertyType();
            int? listId = null;

            // A list ID is taken only from positions above 1 and only when linked lists are not
            // selected.
            if (!IsLinkedListsSelected() && m_propertyListComboBox.SelectedIndex > 1)
            {
                if (m_propertyListComboBox.SelectedItem is PropertyPanelListDefinition listDefinition)
                {
                    listId = listDefinition.Id;
                }
            }

            // For a new, unsaved property, any value differing from the blank defaults counts as
            // pending. The hide rule and tooltip fields are not checked in this case.
            if (!m_selectedPropertyId.HasValue)
            {
                return !string.IsNullOrEmpty(name)
                    || !string.IsNullOrEmpty(displayName)
                    || isCustom
                    || isReadOnly
                    || isMandatory
                    || type != PropertyPanelPropertyType.Text
                    || listId.HasValue
                    || IsLinkedListsSelected()
                    || !string.IsNullOrWhiteSpace(m_linkedListPropertyTextBox.Text)
                    || m_linkedListMappingsListView.Items.Count > 0;
            }

            PropertyPanelPropertyDefinition? original = null;
            foreach (var currentDefinition in m_propertyDefinitions)
            {
                if (currentDefinition.Id != m_selectedPropertyId.Value)
                {
                    continue;
                }

                original = currentDefinition;
                break;
            }

            // A selected ID that is no longer in the list is treated as changed.
            if (original == null)
            {
                return true;
            }

            // For special properties only the display name and tooltip are compared, because
            // ApplySpecialPropertyEditorState locks the other fields.
            if (IsSpecialPropertyDefinition(original))
            {
                return !string.Equals(original.DisplayName, displayName, StringComparison.Ordinal)
                    || !string.Equals(original.Tooltip ?? string.Empty, m_propertyTooltipTextBox.Text.Trim(), StringComparison.Ordinal);
            }

            // Most fields are compared ordinally. The linked list and hide-if property names are
            // compared ignoring case. The operator combo maps index 1 to "Is not" and any other
            // index to "Is".
            return !(string.Equals(original.Name, name, StringComparison.Ordinal)
                && string.Equals(original.DisplayName, displayName, StringComparison.Ordinal)
                && original.IsCustom == isCustom
                && original.IsReadOnly == isReadOnly
                && original.IsMandatory == isMandatory
                && original.Type == type
                && original.ListId == listId
                && original.UseLinkedLists == IsLinkedListsSelected()
                && string.Equals(original.LinkedListPropertyName, m_linkedListPropertyTextBox.Text.Trim(), StringComparison.OrdinalIgnoreCase)
                && LinkedListMappingsMatch(original.LinkedListMappings)
                && string.Equals(original.HideIfPropertyName, m_hideIfPropertyNameTextBox.Text.Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(original.HideIfOperator, m_hideIfOperatorComboBox.SelectedIndex == 1 ? "Is not" : "Is", StringComparison.Ordinal)
                && string.Equals(original.HideIfValue, m_hideIfValueTextBox.Text.Trim(), StringComparison.Ordinal)
                && string.Equals(original.Tooltip ?? string.Empty, m_propertyTooltipTextBox.Text.Trim(), StringComparison.Ordinal));
        }

        /// <summary>
        /// Resets every editor field, including the hide rule and tooltip, under the event guard.
        /// Passing false keeps the list box selection, as LoadPropertyIntoEditor does for a null
        /// definition.
        /// </summary>
        private void ClearPropertyEditor(bool clearListSelection)
        {
            m_ignorePropertyEvents = true;
            m_selectedPropertyId = null;

            if (clearListSelection)
            {
                m_propertyListBox.ClearSelected();
            }

            m_propertyNameTextBox.Text = string.Empty;
            m_propertyIdTextBox.Text = string.Empty;
            m_propertyDisplayNameTextBox.Text = string.Empty;
            m_isCustomPropertyCheckBox.Checked = false;
            m_isReadOnlyPropertyCheckBox.Checked = false;
            m_isMandatoryCheckBox.Checked = false;

            SetSelectedPropertyType(PropertyPanelPropertyType.Text);

            m_propertyListComboBox.SelectedIndex = 0;

            m_linkedListPropertyTextBox.Text = string.Empty;
            m_linkedListMappingsListView.Items.Clear();

            m_hideIfPropertyNameTextBox.Text = string.Empty;
            m_hideIfOperatorComboBox.SelectedIndex = 0;
            m_hideIfValueTextBox.Text = string.Empty;
            m_propertyTooltipTextBox.Text = string.Empty;

            PropertyTypeOrReadOnly_Changed(this, EventArgs.Empty);
            UpdatePropertyListButtonState();
            m_ignorePropertyEvents = false;
            UpdatePropertyEditorButtonState();
        }

        /// <summary>
        /// Fills the editor from a definition and records its Id as the selection. A null
        /// definition clears the fields but keeps the list selection.
        /// </summary>
        private void LoadPropertyIntoEditor(PropertyPanelPropertyDefinition? definition)
        {
            m_ignorePropertyEvents = true;

            if (definition == null)
            {
                ClearPropertyEditor(clearListSelection: false);
                return;
            }

            m_selectedPropertyId = definition.Id;
            m_propertyIdTextBox.Text = definition.Id.ToString();
            m_propertyNameTextBox.Text = definition.Name;
            m_propertyDisplayNameTextBox.Text = definition.DisplayName;
            m_isCustomPropertyCheckBox.Checked = definition.IsCustom;
            m_isReadOnlyPropertyCheckBox.Checked = definition.IsReadOnly;
            m_isMandatoryCheckBox.Checked = definition.IsMandatory;
            SetSelectedPropertyType(definition.Type);

            // Both "Document sub-type" and "Special" select the sub-type source. Any other value,
            // null included, selects the property-name source.
            var isDocSubType = definition.HideIfSourceType == "Document sub-type" || definition.HideIfSourceType == "Special";
            m_hideIfSourceTypeComboBox.SelectedIndex = isDocSubType ? 1 : 0;

            m_hideIfPropertyNameTextBox.Text = definition.HideIfPropertyName ?? string.Empty;
            m_hideIfOperatorComboBox.SelectedIndex = definition.HideIfOperator == "Is not" ? 1 : 0;
            if (isDocSubType)
            {
                // A null value defaults to "Sheet metal". If no combo item matches, the first item
                // is used. The free-text value is cleared, since the combo holds the value.
                m_hideIfSubTypeValueComboBox.SelectedItem = definition.HideIfValue ?? "Sheet metal";
                if (m_hideIfSubTypeValueComboBox.SelectedIndex < 0)
                    m_hideIfSubTypeValueComboBox.SelectedIndex = 0;
                m_hideIfValueTextBox.Text = string.Empty;
            }
            else
            {
                m_hideIfValueTextBox.Text = definition.HideIfValue ?? string.Empty;
            }
            // Called after the source, operator and value fields are set.
            UpdateHideRuleControls();
            m_propertyTooltipTextBox.Text = definition.Tooltip ?? string.Empty;

            // ListId takes priority over UseLinkedLists when both are present.
            if (definition.ListId.HasValue)
            {
                SelectPropertyListById(definition.ListId.Value);
            }
            else if (definition.UseLinkedLists)
            {
                m_propertyListComboBox.SelectedIndex = 1;
            }
            else
            {
                m_propertyListComboBox.SelectedIndex = 0;
            }
            m_linkedListPropertyTextBox.Text = definition.LinkedListPropertyName ?? string.Empty;
            LoadLinkedListMappings(definition.LinkedListMappings);
            PropertyTypeOrReadOnly_Changed(this, EventArgs.Empty);
            // Runs after the type and read-only handler, so the special-property values and locks
            // are applied last.
            ApplySpecialPropertyEditorState(definition);
            UpdatePropertyListButtonState();
            m_ignorePropertyEvents = false;
            UpdatePropertyEditorButtonState();
        }

        /// <summary>
        /// Linear search returning the first definition with the given Id. On no match it sets null
        /// and returns false.
        /// </summary>
        private bool TryGetPropertyDefinitionById(int propertyId, out PropertyPanelPropertyDefinition? definition)
        {
            foreach (var candidate in m_propertyDefinitions)
            {
                if (candidate.Id != propertyId)
                {
                    continue;
                }

                definition = candidate;
                return true;
            }

            definition = null;
            return false;
        }

        /// <summary>
        /// A definition is special if its Id is reserved or its Name is in the catalog. Null is
        /// never special.
        /// </summary>
        private static bool IsSpecialPropertyDefinition(PropertyPanelPropertyDefinition? definition)
        {
            return definition != null && (SpecialPropertyCatalog.IsReservedId(definition.Id) || SpecialPropertyCatalog.Contains(definition.Name));
        }

        /// <summary>
        /// Overwrites name, flags and type from the catalog entry found by name, then locks every
        /// editable control except the display name and tooltip. A reserved ID whose name is not in
        /// the catalog keeps its loaded values but is still locked.
        /// </summary>
        private void ApplySpecialPropertyEditorState(PropertyPanelPropertyDefinition definition)
        {
            if (!IsSpecialPropertyDefinition(definition))
            {
                return;
            }

            // Saves and restores the caller's flag instead of clearing it, because
            // LoadPropertyIntoEditor still has the flag set and clears it itself afterwards.
            var previousIgnore = m_ignorePropertyEvents;
            m_ignorePropertyEvents = true;
            try
            {
                if (SpecialPropertyCatalog.TryGet(definition.Name, out var special))
                {
                    m_propertyNameTextBox.Text = special.Name;
                    m_isCustomPropertyCheckBox.Checked = false;
                    m_isReadOnlyPropertyCheckBox.Checked = special.IsReadOnly;
                    m_isMandatoryCheckBox.Checked = false;
                    SetSelectedPropertyType(special.Type);
                }

                m_propertyNameTextBox.ReadOnly = true;
                m_propertyTypeComboBox.Enabled = false;
                m_isCustomPropertyCheckBox.Enabled = false;
                m_isReadOnlyPropertyCheckBox.Enabled = false;
                m_isMandatoryCheckBox.Enabled = false;
                m_propertyListComboBox.Enabled = false;
                // Tooltip stays editable for special properties
                m_propertyTooltipTextBox.Enabled = true;
                m_hideIfSourceTypeComboBox.Enabled = false;
                m_hideIfPropertyNameTextBox.Enabled = false;
                m_hideIfOperatorComboBox.Enabled = false;
                m_hideIfValueTextBox.Enabled = false;
                m_hideIfSubTypeValueComboBox.Enabled = false;
                m_clearHideRuleButton.Enabled = false;
                m_testHideRuleButton.Enabled = false;
                m_linkedListPropertyTextBox.Enabled = false;
                m_linkedListMappingsListView.Enabled = false;
                m_addLinkedListMappingButton.Enabled = false;
                m_editLinkedListMappingButton.Enabled = false;
                m_deleteLinkedListMappingButton.Enabled = false;
            }
            finally
            {
                m_ignorePropertyEvents = previousIgnore;
            }
        }
    }
}
