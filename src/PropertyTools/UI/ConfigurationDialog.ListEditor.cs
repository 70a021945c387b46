/*
 * Manages the dialog's working set of selectable value lists and the editor for a single list,
 * plus some form lifetime hooks, the build-info label and the equality helpers used to compare
 * configuration snapshots. LoadListDefinitions fills m_listDefinitions with Clone() results,
 * normalises their SortOrder and id counters, and then fills the lists list box and the property
 * list combo box. Selecting a list loads its fields into the editor controls.
 * HasPendingListChanges compares those controls with the stored definition to enable Save and
 * Cancel, while m_ignoreListEvents holds that check back during bulk resets. Deleting or moving a
 * list renumbers SortOrder to positions 0..n-1, and BuildListDefinitionsForSave stamps the same
 * numbering on the copies it returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PropertyTools.Configuration;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    internal sealed partial class ConfigurationDialog : Form
    {
        /// <summary>
        /// Disposes the two icon objects before base.OnFormClosed raises FormClosed, and nulls each
        /// field so a later null-conditional Dispose does nothing instead of disposing twice.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            m_dialogIcon?.Dispose();
            m_dialogIcon = null;
            m_dialogIconSourceImage?.Dispose();
            m_dialogIconSourceImage = null;
            base.OnFormClosed(e);
        }
        /// <summary>
        /// Calls base first, so Shown handlers run before the splitter distance and the wrapped-tab
        /// height adjustment are applied.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            EnsurePropertiesSplitterDistance();
            AdjustDialogHeightForWrappedTabs();
        }
        /// <summary>
        /// Replaces the working set with Clone() results of the given definitions, then resets the
        /// editor, so nothing from a previously loaded set stays selected.
        /// </summary>
        private void LoadListDefinitions(IReadOnlyList<PropertyPanelListDefinition> listDefinitions)
        {
            m_listDefinitions.Clear();
            // A null argument is treated as an empty set, which leaves the dialog with no lists
            // and both id counters at 1.
            foreach (PropertyPanelListDefinition definition in listDefinitions ?? Array.Empty<PropertyPanelListDefinition>())
            {
                m_listDefinitions.Add(definition.Clone());
            }
            // Id breaks ties between equal SortOrder values, so the order is deterministic. For
            // example, SortOrder 5, 5, 2 with Id 3, 1, 7 sorts to Id 7, 1, 3.
            m_listDefinitions.Sort((left, right) =>
            {
                int comparison = left.SortOrder.CompareTo(right.SortOrder);
                return comparison != 0 ? comparison : left.Id.CompareTo(right.Id);
            });
            // Renumbers to list positions so gaps and duplicates disappear. The example above
            // becomes SortOrder 0, 1, 2.
            for (int index = 0; index < m_listDefinitions.Count; index++)
            {
                m_listDefinitions[index].SortOrder = index;
            }
            // The next list id is one past the highest Id (Ids 3 and 7 give 8). The next item id
            // is the largest NextItemId found. Both start at 1, so an empty set yields 1 for each.
            m_nextListId = 1;
            m_nextListItemId = 1;
            foreach (PropertyPanelListDefinition definition in m_listDefinitions)
            {
                m_nextListId = Math.Max(m_nextListId, definition.Id + 1);
                m_nextListItemId = Math.Max(m_nextListItemId, definition.NextItemId);
            }
            RefreshListsList();
            ClearListEditor(clearListSelection: true);
        }
        /// <summary>
        /// Returns fresh Clone() results with SortOrder taken from the current position, so the
        /// saved order matches what the list box shows even if a stored SortOrder were stale.
        /// </summary>
        private IReadOnlyList<PropertyPanelListDefinition> BuildListDefinitionsForSave()
        {
            List<PropertyPanelListDefinition> definitions = new List<PropertyPanelListDefinition>(m_listDefinitions.Count);
            for (int index = 0; index < m_listDefinitions.Count; index++)
            {
                PropertyPanelListDefinition definition = m_listDefinitions[index].Clone();
                definition.SortOrder = index;
                definitions.Add(definition);
            }
            return definitions;
        }
        /// <summary>
        /// Returns the dictionary itself, not a copy, so callers that write to it change the
        /// colours of whichever mode is currently selected.
        /// </summary>
        private Dictionary<string, Color?> GetActiveSelectedColours()
        {
            return IsDarkColourModeSelected() ? m_selectedDarkColours : m_selectedColours;
        }
        /// <summary>
        /// Finds the active tab by a case-insensitive key match and labels it with its module's
        /// name, version and state. When no tab key matches m_activeTabKey, it falls through to the
        /// core label.
        /// </summary>
        private void UpdateBuildInfoLabel()
        {
            if (m_buildInfoLabel == null)
                return;

            // Used both for tabs with no resolvable module and for the core label. When neither
            // build property has a value, the literal text is shown.
            string fallbackVersion = BuildVersionInfo.DisplayVersion ?? BuildVersionInfo.FileVersion ?? "1.0.0";

            // Only the key of each module tab tuple is used here.
            foreach ((string tabKey, _, _, _) in m_moduleTabs)
            {
                if (string.Equals(tabKey, m_activeTabKey, StringComparison.OrdinalIgnoreCase))
                {
                    // Find the module for the active tab. Handles "extra::N" keys
                    // by stripping the suffix and looking for a module whose ModuleId
                    // matches the root. Falls back to the core module's version.
                    PropertyTools.Modules.IPropertyToolsModule? tabModule = FindModuleByTabKey(tabKey);
                    string moduleVersion = tabModule != null
                        ? GetAssemblyVersion(tabModule.GetType().Assembly)
                        : fallbackVersion;
                    // For a tab whose module cannot be found, the raw tab key stands in for the
                    // module name.
                    string moduleName = tabModule?.DisplayName ?? tabKey;

                    // The not-licensed state takes precedence. Deactivated is shown only when the
                    // module has an enable checkbox and that box is unchecked; otherwise no suffix
                    // is added.
                    string? status = "";
                    if (tabModule != null)
                    {
                        if (IsNonLicensedModule(tabModule.ModuleId))
                            status = " (not licensed)";
                        else if (m_moduleEnabledCheckBoxes.TryGetValue(tabModule.ModuleId, out var checkBox)
                                 && !checkBox.Checked)
                            status = " (deactivated)";
                    }

                    m_buildInfoLabel.Text = $"Flow {moduleName} module build {moduleVersion}{status}";
                    // Stops at the first matching tab, so the core label below is used only when
                    // no tab matched.
                    return;
                }
            }

            m_buildInfoLabel.Text = $"Flow Core module build {fallbackVersion}";
        }

        /// <summary>
        /// Returns the version of the given assembly, preferring AssemblyVersion,
        /// then DisplayVersion metadata, then Informational, then File or Product version.
        /// </summary>
        private static string GetAssemblyVersion(System.Reflection.Assembly assembly)
        {
            System.Version? version = assembly.GetName().Version;
            if (version != null && version.Major > 0)
            {
                return version.ToString(3);
            }

            // Reads raw attribute data and matches the metadata attribute by its full type name.
            // The key is compared case-insensitively and the first non-blank value wins.
            foreach (System.Reflection.CustomAttributeData attribute in assembly.GetCustomAttributesData())
            {
                if (attribute.AttributeType.FullName == "System.Reflection.AssemblyMetadataAttribute"
                    && attribute.ConstructorArguments.Count >= 2)
                {
                    if (string.Equals(attribute.ConstructorArguments[0].Value as string, "DisplayVersion", StringComparison.OrdinalIgnoreCase))
                    {
                        string? displayVersion = attribute.ConstructorArguments[1].Value as string;
                        if (!string.IsNullOrWhiteSpace(displayVersion))
                        {
                            return displayVersion;
                        }
                    }
                }
            }

            var informational = (System.Reflection.AssemblyInformationalVersionAttribute?)Attribute.GetCustomAttribute(assembly, typeof(System.Reflection.AssemblyInformationalVersionAttribute));
            if (informational != null && !string.IsNullOrWhiteSpace(informational.InformationalVersion))
            {
                return informational.InformationalVersion;
            }

            try
            {
                if (!string.IsNullOrEmpty(assembly.Location) && File.Exists(assembly.Location))
                {
                    var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
                    if (!string.IsNullOrWhiteSpace(fileVersion.FileVersion) && fileVersion.FileVersion != "0.0.0.0")
                    {
                        return fileVersion.FileVersion;
                    }
                    if (!string.IsNullOrWhiteSpace(fileVersion.ProductVersion) && fileVersion.ProductVersion != "0.0.0.0")
                    {
                        return fileVersion.ProductVersion;
                    }
                }
            }
            catch
            {
            }

            // Last resort: a version whose Major is 0 still yields text such as "0.3.2", and a
            // missing version gives "0.0".
            return version?.ToString(3) ?? "0.0";
        }

        /// <summary>
        /// Runs an exact, case-insensitive ModuleId match over all modules before any prefix match,
        /// so a module whose id equals the key wins over one whose id is only a prefix of it.
        /// </summary>
        private PropertyTools.Modules.IPropertyToolsModule? FindModuleByTabKey(string tabKey)
        {
            foreach (PropertyTools.Modules.IPropertyToolsModule module in m_modules)
            {
                if (string.Equals(module.ModuleId, tabKey, StringComparison.OrdinalIgnoreCase))
                    return module;
            }
            // Handle "extra::N" keys by stripping the suffix
            foreach (PropertyTools.Modules.IPropertyToolsModule module in m_modules)
            {
                // For example, the key "Docs::extra::2" resolves to the module whose ModuleId is
                // "Docs".
                if (tabKey.StartsWith(module.ModuleId + "::extra::", StringComparison.OrdinalIgnoreCase))
                    return module;
            }
            // A null result makes UpdateBuildInfoLabel use the fallback version and show the raw
            // tab key.
            return null;
        }
        /// <summary>
        /// When the selected option names a group, a fresh option is built from the current group,
        /// so a renamed group shows its new name. A group id that is no longer present resets the
        /// choice to the default option.
        /// </summary>
        private static TooltipGroupOption ResolveTooltipGroupOption(IReadOnlyList<PropertyPanelGroupDefinition> propertyGroups, TooltipGroupOption? selectedOption)
        {
            if (selectedOption?.GroupId != null)
            {
                foreach (PropertyPanelGroupDefinition group in propertyGroups)
                {
                    if (group.Id == selectedOption.GroupId.Value)
                    {
                        return new TooltipGroupOption(group.Id, group.Name, group.Name);
                    }
                }
                return new TooltipGroupOption(null, "Default properties", "Default properties");
            }
            // An option without a group id is returned unchanged, and a null option becomes the
            // default.
            return selectedOption ?? new TooltipGroupOption(null, "Default properties", "Default properties");
        }
        /// <summary>
        /// Compares the lists element by element in order with ordinal string comparison, so
        /// reordering the same properties counts as a difference. The same reference, including two
        /// nulls, counts as equal.
        /// </summary>
        private static bool ArePropertyDefinitionsEqual(IReadOnlyList<PropertyPanelPropertyDefinition> left, IReadOnlyList<PropertyPanelPropertyDefinition> right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null || left.Count != right.Count)
            {
                return false;
            }

            for (int index = 0; index < left.Count; index++)
            {
                PropertyPanelPropertyDefinition leftProperty = left[index];
                PropertyPanelPropertyDefinition rightProperty = right[index];
                // Two null entries at the same position count as unequal, not equal.
                if (leftProperty == null || rightProperty == null)
                {
                    return false;
                }

                if (leftProperty.Id != rightProperty.Id
                    || !string.Equals(leftProperty.Name, rightProperty.Name, StringComparison.Ordinal)
                    || !string.Equals(leftProperty.DisplayName, rightProperty.DisplayName, StringComparison.Ordinal)
                    || leftProperty.IsCustom != rightProperty.IsCustom
                    || leftProperty.IsReadOnly != rightProperty.IsReadOnly
                    || leftProperty.IsMandatory != rightProperty.IsMandatory
                    || leftProperty.Type != rightProperty.Type
                    || leftProperty.ListId != rightProperty.ListId
                    || leftProperty.UseLinkedLists != rightProperty.UseLinkedLists
                    || leftProperty.LinkedListPropertyId != rightProperty.LinkedListPropertyId
                    || !string.Equals(leftProperty.LinkedListPropertyName, rightProperty.LinkedListPropertyName, StringComparison.Ordinal)
                    || !AreLinkedListMappingsEqual(leftProperty.LinkedListMappings, rightProperty.LinkedListMappings)
                    || leftProperty.SortOrder != rightProperty.SortOrder
                    || leftProperty.HideIfPropertyId != rightProperty.HideIfPropertyId
                    || !string.Equals(leftProperty.HideIfPropertyName, rightProperty.HideIfPropertyName, StringComparison.Ordinal)
                    || !string.Equals(leftProperty.HideIfOperator, rightProperty.HideIfOperator, StringComparison.Ordinal)
                    || !string.Equals(leftProperty.HideIfValue, rightProperty.HideIfValue, StringComparison.Ordinal)
                    || !string.Equals(leftProperty.HideIfSourceType, rightProperty.HideIfSourceType, StringComparison.Ordinal)
                    || !string.Equals(leftProperty.Tooltip, rightProperty.Tooltip, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Order matters here as well, so the same value-to-list pairs in a different order count
        /// as a difference.
        /// </summary>
        private static bool AreLinkedListMappingsEqual(IReadOnlyList<PropertyPanelLinkedListMapping> left, IReadOnlyList<PropertyPanelLinkedListMapping> right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null || left.Count != right.Count)
            {
                return false;
            }

            for (int index = 0; index < left.Count; index++)
            {
                PropertyPanelLinkedListMapping leftMapping = left[index];
                PropertyPanelLinkedListMapping rightMapping = right[index];
                if (leftMapping == null || rightMapping == null)
                {
                    return false;
                }

                if (!string.Equals(leftMapping.Value, rightMapping.Value, StringComparison.Ordinal)
                    || leftMapping.ListId != rightMapping.ListId)
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// NextItemId is not part of the comparison, so a change to the item id counter alone is
        /// not treated as a difference.
        /// </summary>
        private static bool AreListDefinitionsEqual(IReadOnlyList<PropertyPanelListDefinition> left, IReadOnlyList<PropertyPanelListDefinition> right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null || left.Count != right.Count)
            {
                return false;
            }

            for (int index = 0; index < left.Count; index++)
            {
                PropertyPanelListDefinition leftList = left[index];
                PropertyPanelListDefinition rightList = right[index];
                // Items are compared, so a change to the category structure alone (category flag or
                // nesting) also counts as a change. Values are not: the store reads back only legacy
                // values into them, so a saved list would always look changed.
                if (leftList == null || rightList == null
                    || leftList.Id != rightList.Id
                    || !string.Equals(leftList.Name, rightList.Name, StringComparison.Ordinal)
                    || leftList.ListOnly != rightList.ListOnly
                    || leftList.AllowBlank != rightList.AllowBlank
                    || leftList.SortOrder != rightList.SortOrder
                    || leftList.Items.Count != rightList.Items.Count)
                {
                    return false;
                }
                for (int itemIndex = 0; itemIndex < leftList.Items.Count; itemIndex++)
                {
                    PropertyPanelListItemDefinition leftItem = leftList.Items[itemIndex];
                    PropertyPanelListItemDefinition rightItem = rightList.Items[itemIndex];
                    if (leftItem == null || rightItem == null
                        || leftItem.Id != rightItem.Id
                        || !string.Equals(leftItem.Value, rightItem.Value, StringComparison.Ordinal)
                        || leftItem.IsCategory != rightItem.IsCategory
                        || leftItem.ParentCategoryId != rightItem.ParentCategoryId)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// PropertyIds are compared position by position, so moving a property within a group
        /// counts as a change.
        /// </summary>
        private static bool ArePropertyGroupsEqual(IReadOnlyList<PropertyPanelGroupDefinition> left, IReadOnlyList<PropertyPanelGroupDefinition> right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null || left.Count != right.Count)
            {
                return false;
            }

            for (int index = 0; index < left.Count; index++)
            {
                PropertyPanelGroupDefinition leftGroup = left[index];
                PropertyPanelGroupDefinition rightGroup = right[index];
                if (leftGroup == null || rightGroup == null
                    || leftGroup.Id != rightGroup.Id
                    || !string.Equals(leftGroup.Name, rightGroup.Name, StringComparison.Ordinal)
                    || leftGroup.SortOrder != rightGroup.SortOrder
                    || leftGroup.CollapsedByDefault != rightGroup.CollapsedByDefault
                    || leftGroup.PropertyIds.Count != rightGroup.PropertyIds.Count)
                {
                    return false;
                }

                for (int propertyIndex = 0; propertyIndex < leftGroup.PropertyIds.Count; propertyIndex++)
                {
                    if (leftGroup.PropertyIds[propertyIndex] != rightGroup.PropertyIds[propertyIndex])
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Each accent colour falls back to AccentColor before comparing. A category with a null
        /// light colour and AccentColor X therefore equals one whose light colour is X.
        /// </summary>
        private static bool AreDocumentCategoriesEqual(IReadOnlyList<DocumentCategoryDefinition> left, IReadOnlyList<DocumentCategoryDefinition> right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null || left.Count != right.Count)
            {
                return false;
            }

            for (int index = 0; index < left.Count; index++)
            {
                DocumentCategoryDefinition leftCategory = left[index];
                DocumentCategoryDefinition rightCategory = right[index];
                if (leftCategory == null || rightCategory == null
                    || leftCategory.Id != rightCategory.Id
                    || !string.Equals(leftCategory.Name, rightCategory.Name, StringComparison.Ordinal)
                    || leftCategory.SortOrder != rightCategory.SortOrder
                    || (leftCategory.LightAccentColor ?? leftCategory.AccentColor) != (rightCategory.LightAccentColor ?? rightCategory.AccentColor)
                    || (leftCategory.DarkAccentColor ?? leftCategory.AccentColor) != (rightCategory.DarkAccentColor ?? rightCategory.AccentColor)
                    || leftCategory.GroupIds.Count != rightCategory.GroupIds.Count
                    || leftCategory.Rules.Count != rightCategory.Rules.Count)
                {
                    return false;
                }

                for (int groupIndex = 0; groupIndex < leftCategory.GroupIds.Count; groupIndex++)
                {
                    if (leftCategory.GroupIds[groupIndex] != rightCategory.GroupIds[groupIndex])
                    {
                        return false;
                    }
                }

                for (int ruleIndex = 0; ruleIndex < leftCategory.Rules.Count; ruleIndex++)
                {
                    DocumentCategoryRule leftRule = leftCategory.Rules[ruleIndex];
                    DocumentCategoryRule rightRule = rightCategory.Rules[ruleIndex];
                    if (leftRule == null || rightRule == null
                        || leftRule.Id != rightRule.Id
                        || !string.Equals(leftRule.SourceType, rightRule.SourceType, StringComparison.Ordinal)
                        || !string.Equals(leftRule.PropertyName, rightRule.PropertyName, StringComparison.Ordinal)
                        || !string.Equals(leftRule.Operator, rightRule.Operator, StringComparison.Ordinal)
                        || !string.Equals(leftRule.Value, rightRule.Value, StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Ignores order. The count check runs first and duplicates collapse in the set: {"a","a"}
        /// vs {"a","b"} is unequal, but {"a","a","b"} vs {"a","b","b"} counts as equal.
        /// </summary>
        private static bool AreStringSetsEqual(IReadOnlyCollection<string> left, IReadOnlyCollection<string> right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null || left.Count != right.Count)
            {
                return false;
            }

            HashSet<string> set = new HashSet<string>(left, StringComparer.Ordinal);
            return set.SetEquals(right);
        }
        private void RefreshListsList()
        {
            // Remembers the selection by list id before the items are rebuilt. -1 matches no list,
            // so the selection is cleared when no list was selected.
            int selectedListId = m_selectedListId ?? -1;

            m_propertyListComboBox.BeginUpdate();
            m_propertyListComboBox.Items.Clear();
            // The two fixed entries come first, so list definitions start at combo index 2. In the
            // lists list box, indexes match m_listDefinitions one to one.
            m_propertyListComboBox.Items.Add("No list");
            m_propertyListComboBox.Items.Add("Linked lists");

            m_listsListBox.BeginUpdate();
            m_listsListBox.Items.Clear();
            foreach (PropertyPanelListDefinition definition in m_listDefinitions)
            {
                m_listsListBox.Items.Add(definition);
                m_propertyListComboBox.Items.Add(definition);
            }
            m_listsListBox.DisplayMember = nameof(PropertyPanelListDefinition.Name);
            m_listsListBox.EndUpdate();
            m_propertyListComboBox.DisplayMember = nameof(PropertyPanelListDefinition.Name);
            m_propertyListComboBox.EndUpdate();
            // Stays -1 when the remembered id no longer exists, for example after a deletion, so
            // the list box ends up with no selection.
            int selectedIndex = -1;

            for (int index = 0; index < m_listDefinitions.Count; index++)
            {
                if (m_listDefinitions[index].Id == selectedListId)
                {
                    selectedIndex = index;
                    break;
                }
            }

            m_listsListBox.SelectedIndex = selectedIndex;
            UpdateListsListButtonState();
        }
        /// <summary>
        /// Up is disabled on the first row and Down on the last. With no selection or an
        /// out-of-range index, Up, Down and Delete are all disabled.
        /// </summary>
        private void UpdateListsListButtonState()
        {
            int selectedIndex = m_listsListBox.SelectedIndex;
            bool hasSelection = selectedIndex >= 0 && selectedIndex < m_listDefinitions.Count;
            m_moveListUpButton.Enabled = hasSelection && selectedIndex > 0;
            m_moveListDownButton.Enabled = hasSelection && selectedIndex < m_listDefinitions.Count - 1;
            m_deleteListMenuItem.Enabled = hasSelection;
            // Forces a repaint so the buttons' appearance follows the new Enabled state straight
            // away.
            m_moveListUpButton.Invalidate();
            m_moveListDownButton.Invalidate();
        }
        private void AddListButton_Click(object? sender, EventArgs e)
        {
            BeginNewListEdit();
        }
        /// <summary>
        /// Differs from ClearListEditor in that it also focuses the name box. With the fields empty
        /// and no selected id, HasPendingListChanges is false, so Save and Cancel stay disabled
        /// until the user enters something.
        /// </summary>
        private void BeginNewListEdit()
        {
            // Suppresses UpdateListEditorButtonState while the fields are reset one by one. The
            // state is then evaluated once after the flag is cleared.
            m_ignoreListEvents = true;
            m_selectedListId = null;
            m_listsListBox.ClearSelected();
            m_listNameTextBox.Text = string.Empty;
            m_listOnlyCheckBox.Checked = false;
            m_allowBlankCheckBox.Checked = false;
            m_listValuesListBox.Items.Clear();
            RefreshListValueCategoryControls();
            UpdateListsListButtonState();
            UpdateListValuesButtonState();
            m_ignoreListEvents = false;
            UpdateListEditorButtonState();
            m_listNameTextBox.Focus();
        }
        /// <summary>
        /// Save and Cancel are enabled together, only while the editor differs from the stored list
        /// or, for a new list, holds any input.
        /// </summary>
        private void UpdateListEditorButtonState()
        {
            if (m_ignoreListEvents)
            {
                return;
            }

            bool canCommit = HasPendingListChanges();
            m_saveListButton.Enabled = canCommit;
            m_cancelListButton.Enabled = canCommit;
        }
        private bool HasPendingListChanges()
        {
            // The name is trimmed, so a name made only of spaces is not a change for a new list
            // and matches a stored name that has no trailing spaces.
            string listName = m_listNameTextBox.Text.Trim();
            bool listOnly = m_listOnlyCheckBox.Checked;
            bool allowBlank = m_allowBlankCheckBox.Checked;
            // A null selected id means a new list is being edited, so any non-default field counts
            // as pending.
            if (m_selectedListId == null)
            {
                return !string.IsNullOrEmpty(listName)
                    || listOnly
                    || allowBlank
                    || m_listValuesListBox.Items.Count > 0;
            }

            PropertyPanelListDefinition? selectedList = null;
            foreach (PropertyPanelListDefinition definition in m_listDefinitions)
            {
                if (definition.Id == m_selectedListId.Value)
                {
                    selectedList = definition;
                    break;
                }
            }

            // A selected id that no longer exists in the working set is treated as a pending
            // change.
            if (selectedList == null)
            {
                return true;
            }

            if (!string.Equals(selectedList.Name, listName, StringComparison.Ordinal)
                || selectedList.ListOnly != listOnly
                || selectedList.AllowBlank != allowBlank
                || selectedList.Items.Count != m_listValuesListBox.Items.Count)
            {
                return true;
            }

            // Items are compared in order with the editor rows. A row that is not a list item
            // definition also counts as a change.
            for (int index = 0; index < selectedList.Items.Count; index++)
            {
                PropertyPanelListItemDefinition? editorItem = m_listValuesListBox.Items[index] as PropertyPanelListItemDefinition;
                if (editorItem == null
                    || selectedList.Items[index].Id != editorItem.Id
                    || !string.Equals(selectedList.Items[index].Value, editorItem.Value, StringComparison.Ordinal)
                    || selectedList.Items[index].IsCategory != editorItem.IsCategory
                    || selectedList.Items[index].ParentCategoryId != editorItem.ParentCategoryId)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Pass false when the list box selection has already been changed by the user, so the list
        /// box is not cleared a second time.
        /// </summary>
        private void ClearListEditor(bool clearListSelection)
        {
            m_ignoreListEvents = true;
            m_selectedListId = null;
            if (clearListSelection)
            {
                m_listsListBox.ClearSelected();
            }
            m_listNameTextBox.Text = string.Empty;
            m_listOnlyCheckBox.Checked = false;
            m_allowBlankCheckBox.Checked = false;
            m_listValuesListBox.Items.Clear();
            RefreshListValueCategoryControls();
            UpdateListsListButtonState();
            UpdateListValuesButtonState();
            m_ignoreListEvents = false;
            UpdateListEditorButtonState();
        }
        private void LoadListIntoEditor(PropertyPanelListDefinition? definition)
        {
            // Set before the null check. ClearListEditor sets and clears the flag itself on that
            // path.
            m_ignoreListEvents = true;

            if (definition == null)
            {
                ClearListEditor(clearListSelection: false);
                return;
            }

            m_selectedListId = definition.Id;
            m_listNameTextBox.Text = definition.Name;
            m_listOnlyCheckBox.Checked = definition.ListOnly;
            m_allowBlankCheckBox.Checked = definition.AllowBlank;
            m_listValuesListBox.BeginUpdate();
            m_listValuesListBox.Items.Clear();
            // A list that has no Items gets editor items built from its Values, each with a new id
            // from the shared counter. For example, Values "A","B" with a counter of 10 become ids
            // 10 and 11 and leave the counter at 12. Because the stored Items stay empty, such a
            // list reports pending changes as soon as it is loaded.
            foreach (PropertyPanelListItemDefinition listItem in definition.Items.Count > 0
                ? definition.Items
                : definition.Values.Select(value => new PropertyPanelListItemDefinition
                {
                    Id = m_nextListItemId++,
                    Value = value
                }).ToList())
            {
                // The editor rows are Clone() results, and nothing is written back to the
                // definition here.
                m_listValuesListBox.Items.Add(listItem.Clone());
            }
            m_listValuesListBox.EndUpdate();
            RefreshListValueCategoryControls();
            RefreshListValuesListBoxDisplay();
            UpdateListsListButtonState();
            UpdateListValuesButtonState();
            m_ignoreListEvents = false;
            UpdateListEditorButtonState();
        }
        /// <summary>
        /// When the selection is cleared while a stored list is loaded, the editor keeps its
        /// contents. It is reset only when no list id is selected.
        /// </summary>
        private void ListsListBox_SelectedIndexChanged(object? sender, EventArgs e)
        {
            UpdateListsListButtonState();
            PropertyPanelListDefinition? definition = m_listsListBox.SelectedItem as PropertyPanelListDefinition;
            if (definition != null)
            {
                LoadListIntoEditor(definition);
                return;
            }

            if (m_selectedListId == null)
            {
                ClearListEditor(clearListSelection: false);
            }
        }
        /// <summary>
        /// A right click selects the row under the cursor so the context menu's Delete acts on that
        /// row. A click on empty space (index -1) leaves the current selection.
        /// </summary>
        private void ListsListBox_MouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
            {
                return;
            }

            int index = m_listsListBox.IndexFromPoint(e.Location);
            if (index >= 0)
            {
                m_listsListBox.SelectedIndex = index;
            }
            UpdateListsListButtonState();
        }
        private void ListValuesListBox_SelectedIndexChanged(object? sender, EventArgs e)
        {
            RefreshListValueCategoryControls();
            UpdateListValuesButtonState();
        }
        /// <summary>
        /// Replaces each row's text with its indented display text, based on the editor's current
        /// items.
        /// </summary>
        private void ListValuesListBox_Format(object? sender, ListControlConvertEventArgs e)
        {
            if (e.ListItem is PropertyPanelListItemDefinition item)
            {
                e.Value = GetListItemDisplayText(item, GetListEditorItems());
            }
        }
        /// <summary>
        /// Adds two spaces per category level plus a marker for categories. A category "Fruit" two
        /// levels deep shows as "    [Category] Fruit".
        /// </summary>
        private static string GetListItemDisplayText(PropertyPanelListItemDefinition item, IReadOnlyList<PropertyPanelListItemDefinition> items)
        {
            int level = GetListItemLevel(item, items);
            string marker = item.IsCategory ? "[Category] " : string.Empty;
            return new string(' ', level * 2) + marker + (item.Value ?? string.Empty);
        }
        /// <summary>
        /// Counts the category ancestors by following ParentCategoryId. The walk stops at a missing
        /// parent or a parent that is not a category. For example, C under B under top-level A
        /// gives level 2.
        /// </summary>
        private static int GetListItemLevel(PropertyPanelListItemDefinition item, IReadOnlyList<PropertyPanelListItemDefinition> items)
        {
            int level = 0;
            int? parentId = item.ParentCategoryId;
            HashSet<int> visited = new HashSet<int>();
            // The visited set ends cycles. With X under Y and Y under X, the walk counts 2 and
            // stops when Y comes round again.
            while (parentId.HasValue && visited.Add(parentId.Value))
            {
                PropertyPanelListItemDefinition? parent = items.FirstOrDefault(candidate => candidate.Id == parentId.Value && candidate.IsCategory);
                if (parent == null)
                {
                    break;
                }
                level++;
                parentId = parent.ParentCategoryId;
            }
            return level;
        }
        private void DeleteListMenuItem_Click(object? sender, EventArgs e)
        {
            DeleteSelectedList();
        }
        /// <summary>
        /// Works from the list box's selected index, so it does nothing when no row is selected.
        /// </summary>
        private void DeleteSelectedList()
        {
            int selectedIndex = m_listsListBox.SelectedIndex;
            if (selectedIndex < 0 || selectedIndex >= m_listDefinitions.Count)
            {
                return;
            }

            int deletedListId = m_listDefinitions[selectedIndex].Id;
            // Clears every property's direct and linked-list references to the deleted list before
            // removing it, so no property keeps an id that matches no list.
            foreach (PropertyPanelPropertyDefinition propertyDefinition in m_propertyDefinitions)
            {
                if (propertyDefinition.ListId == deletedListId)
                {
                    propertyDefinition.ListId = null;
                }
                foreach (PropertyPanelLinkedListMapping mapping in propertyDefinition.LinkedListMappings)
                {
                    if (mapping.ListId == deletedListId)
                    {
                        mapping.ListId = null;
                    }
                }
            }

            // Removing a list leaves a gap in SortOrder, so the remaining lists are renumbered to
            // positions 0..n-1.
            m_listDefinitions.RemoveAt(selectedIndex);
            for (int index = 0; index < m_listDefinitions.Count; index++)
            {
                m_listDefinitions[index].SortOrder = index;
            }

            RefreshListsList();
            ClearListEditor(clearListSelection: true);
            // Reloads the property being edited so its editor reflects the cleared list references
            // and the rebuilt list combo box.
            if (m_selectedPropertyId != null)
            {
                foreach (PropertyPanelPropertyDefinition propertyDefinition in m_propertyDefinitions)
                {
                    if (propertyDefinition.Id == m_selectedPropertyId.Value)
                    {
                        LoadPropertyIntoEditor(propertyDefinition);
                        break;
                    }
                }
            }
        }
        private void MoveListUpButton_Click(object? sender, EventArgs e)
        {
            MoveSelectedList(-1);
        }
        private void MoveListDownButton_Click(object? sender, EventArgs e)
        {
            MoveSelectedList(1);
        }
        /// <summary>
        /// direction is -1 for up or +1 for down. A move past either end is ignored.
        /// </summary>
        private void MoveSelectedList(int direction)
        {
            int selectedIndex = m_listsListBox.SelectedIndex;
            if (selectedIndex < 0)
            {
                return;
            }
            int targetIndex = selectedIndex + direction;
            if (targetIndex < 0 || targetIndex >= m_listDefinitions.Count)
            {
                return;
            }
            PropertyPanelListDefinition movedList = m_listDefinitions[selectedIndex];
            m_listDefinitions.RemoveAt(selectedIndex);
            m_listDefinitions.Insert(targetIndex, movedList);
            for (int index = 0; index < m_listDefinitions.Count; index++)
            {
                m_listDefinitions[index].SortOrder = index;
            }
            // RefreshListsList restores the selection from m_selectedListId, which need not be the
            // moved list, so the moved list is reselected by its id afterwards.
            RefreshListsList();
            for (int index = 0; index < m_listsListBox.Items.Count; index++)
            {
                if (m_listsListBox.Items[index] is PropertyPanelListDefinition definition && definition.Id == movedList.Id)
                {
                    m_listsListBox.SelectedIndex = index;
                    break;
                }
            }
        }
        private void SaveListButton_Click(object? sender, EventArgs e)
        {
            TryCommitListEdits(showSavedMessage: true);
        }
        /// <summary>
        /// Discards the editor contents and clears the selection. Nothing is written back to
        /// m_listDefinitions here.
        /// </summary>
        private void CancelListButton_Click(object? sender, EventArgs e)
        {
            ClearListEditor(true);
        }
    }
}
