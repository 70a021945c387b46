/*
 * Backs the property-list side of the configuration dialog: testing a hide rule against the active
 * Inventor document, selecting, reordering, duplicating and deleting property definitions,
 * painting the arrow buttons, and filling every control from the stored configuration. The list
 * m_propertyDefinitions holds the definitions; after each reorder, duplicate or delete, every
 * SortOrder is renumbered to its list index, the list box is rebuilt with RefreshPropertyList, and
 * the selection is restored by Id. Deleting asks for confirmation only when other definitions or
 * category groups refer to the property, then clears those references. Apply and OK both hand off
 * to SaveConfiguration.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using Log = PropertyTools.Utilities.PropertyToolsLog;

namespace PropertyTools.UI
{
    internal sealed partial class ConfigurationDialog : Form
    {
        // ── Test Hide Rule ──────────────────────────────────────────────────

        private void TestHideRuleButton_Click(object sender, EventArgs e)
        {
            // The application is reached through the panel manager, so a null manager and a
            // missing active document both end here with the same information box.
            Inventor.Application inventorApp = m_propertyPanelManager?.InventorApp;
            if (inventorApp?.ActiveDocument == null)
            {
                MessageBox.Show(this, "No active document open to test against.",
                    "Flow", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Index 1 of the source-type combo means Special; any other index, including -1 when
            // nothing is selected, is treated as Normal.
            string sourceType = m_hideIfSourceTypeComboBox.SelectedIndex == 1 ? "Special" : "Normal";

            if (sourceType == "Special")
            {
                // Special property: check the sub-type
                string subType = m_hideIfSubTypeValueComboBox.SelectedItem?.ToString() ?? string.Empty;
                // Operator index 1 means "Is not"; every other index, including no selection,
                // falls back to "Is".
                string condOp  = m_hideIfOperatorComboBox.SelectedIndex == 1 ? "Is not" : "Is";

                bool matchResult = false;
                try
                {
                    // Each known sub-type maps to a type test on the active document, for example
                    // "Sheet metal" is true only for a part whose component definition is a
                    // sheet-metal one. An unknown or empty sub-type yields false.
                    matchResult = subType switch
                    {
                        "Sheet metal"        => inventorApp.ActiveDocument is Inventor.PartDocument pd
                                                    && pd.ComponentDefinition is Inventor.SheetMetalComponentDefinition,
                        "Weldment assembly"  => inventorApp.ActiveDocument is Inventor.AssemblyDocument ad
                                                    && ad.ComponentDefinition is Inventor.WeldmentComponentDefinition,
                        "Content Center part"=> inventorApp.ActiveDocument is Inventor.PartDocument cp
                                                    && cp.ComponentDefinition?.IsContentMember == true,
                        _                    => false,
                    };
                }
                catch { }

                // "Is not" inverts the match: with sub-type "Sheet metal", operator "Is not" and a
                // sheet-metal part open, matchResult is true, so testWouldHide is false and the
                // box reports VISIBLE. An exception in the switch leaves matchResult false.
                bool testWouldHide = condOp == "Is" ? matchResult : !matchResult;

                MessageBox.Show(this,
                    $"Property would be {(testWouldHide ? "HIDDEN" : "VISIBLE")}.\n\n" +
                    $"Special type '{subType}' match: {matchResult}\n" +
                    $"Rule: Special {condOp} '{subType}'",
                    "Test Hide Rule",
                    MessageBoxButtons.OK,
                    testWouldHide ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                return;
            }

            // A Normal rule can only be tested with a property name; the name is trimmed before
            // the check and the lookup.
            string propName = m_hideIfPropertyNameTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(propName))
            {
                MessageBox.Show(this, "Enter an iProperty name in the hide rule first.",
                    "Flow", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string op   = m_hideIfOperatorComboBox.SelectedIndex == 1 ? "Is not" : "Is";
            // The condition is trimmed and may be empty, in which case it matches a property whose
            // value is empty or that is not found at all.
            string cond = m_hideIfValueTextBox.Text.Trim();

            string docValue = null;
            try
            {
                // Every property set is searched. The first property whose name matches, ignoring
                // case, wins; the inner break leaves that set and the check on docValue then stops
                // the outer loop.
                foreach (Inventor.PropertySet propSet in inventorApp.ActiveDocument.PropertySets)
                {
                    foreach (Inventor.Property prop in propSet)
                    {
                        if (string.Equals(prop.Name, propName, StringComparison.OrdinalIgnoreCase))
                        {
                            // A found property with a null Value becomes an empty string, so
                            // docValue stays non-null and the search stops. A null docValue
                            // therefore means "not found".
                            docValue = prop.Value?.ToString() ?? string.Empty;
                            break;
                        }
                    }
                    if (docValue != null) break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Error reading property: " + ex.Message,
                    "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A missing property is compared as an empty string. For example, the rule "Finish Is
            // ''" hides when Finish is absent or blank. The document value is not trimmed, and
            // case is ignored.
            bool matches = string.Equals(docValue ?? string.Empty, cond, StringComparison.OrdinalIgnoreCase);
            bool wouldHide = (op == "Is") ? matches : !matches;

            MessageBox.Show(this,
                $"Property would be {(wouldHide ? "HIDDEN" : "VISIBLE")}.\n\n" +
                $"Document value of '{propName}': '{docValue ?? "(not found)"}'\n" +
                $"Rule: {propName} {op} '{cond}'",
                "Test Hide Rule",
                MessageBoxButtons.OK,
                wouldHide ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        private void PropertyListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Button state is refreshed first so it matches the new selection on both of the paths
            // below.
            UpdatePropertyListButtonState();

            if (m_propertyListBox.SelectedItem is PropertyPanelPropertyDefinition definition)
            {
                LoadPropertyIntoEditor(definition);
                return;
            }

            // When the selection is not a definition, the editor is cleared only if no property id
            // is currently tracked. Passing false leaves the list selection as it is.
            if (!m_selectedPropertyId.HasValue)
            {
                ClearPropertyEditor(clearListSelection: false);
            }
        }

        private void MovePropertyUpButton_Click(object sender, EventArgs e)
        {
            MoveSelectedProperty(-1);
        }

        private void MovePropertyDownButton_Click(object sender, EventArgs e)
        {
            MoveSelectedProperty(1);
        }

        /// <summary>
        /// Moves the selected definition one slot, with -1 for up and +1 for down. The list box
        /// index is used directly as an index into m_propertyDefinitions, so the code relies on
        /// both lists having the same order.
        /// </summary>
        private void MoveSelectedProperty(int direction)
        {
            int selectedIndex = m_propertyListBox.SelectedIndex;
            if (selectedIndex < 0)
            {
                return;
            }

            int adjacentIndex = selectedIndex + direction;
            // Moving the first item up or the last item down gives an out-of-range target and does
            // nothing.
            if (adjacentIndex < 0 || adjacentIndex >= m_propertyDefinitions.Count)
            {
                return;
            }

            PropertyPanelPropertyDefinition selected = m_propertyDefinitions[selectedIndex];
            m_propertyDefinitions.RemoveAt(selectedIndex);
            m_propertyDefinitions.Insert(adjacentIndex, selected);

            // SortOrder is renumbered to match list position. Moving index 2 up removes it and
            // reinserts it at 1, so the two entries swap SortOrder values 1 and 2.
            for (int index = 0; index < m_propertyDefinitions.Count; index++)
            {
                m_propertyDefinitions[index].SortOrder = index;
            }

            // The rebuilt list loses the old selection, so the moved definition is found again by
            // Id rather than by index.
            RefreshPropertyList();
            SelectPropertyById(selected.Id);
        }

        private void PropertyListBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
            {
                return;
            }

            // Select the right-clicked item so the context menu acts on it (standard
            // Windows list-box behaviour).
            SelectPropertyListBoxItemAtMouse();
        }

        private void PropertyListContextMenu_Opening(object sender, CancelEventArgs e)
        {
            // Re-select the item under the cursor as a safety net in case MouseDown
            // didn't fire before the menu opened.
            SelectPropertyListBoxItemAtMouse();
        }

        private void SelectPropertyListBoxItemAtMouse()
        {
            // Cursor.Position is in screen coordinates and is converted to list client
            // coordinates. IndexFromPoint returns a negative value when the point is not over an
            // item, and then the current selection is kept.
            int index = m_propertyListBox.IndexFromPoint(m_propertyListBox.PointToClient(Cursor.Position));
            if (index >= 0)
            {
                m_propertyListBox.SelectedIndex = index;
                Log.WriteAlways("DeleteProperty", $"SelectPropertyListBoxItemAtMouse: SelectedItem='{(m_propertyListBox.SelectedItem as PropertyPanelPropertyDefinition)?.Name}' (index={index})");
            }
            UpdatePropertyListButtonState();
        }

        private void DuplicatePropertyMenuItem_Click(object sender, EventArgs e)
        {
            DuplicateSelectedProperty();
        }

        private void DuplicateSelectedProperty()
        {
            if (!(m_propertyListBox.SelectedItem is PropertyPanelPropertyDefinition source))
            {
                return;
            }

            // Clone copies the source, and the copy then gets its own Id from the counter, which
            // is advanced for the next definition.
            PropertyPanelPropertyDefinition copy = source.Clone();
            copy.Id = m_nextPropertyId++;

            // Skip over any reserved (special) IDs so the duplicate doesn't collide.
            while (SpecialPropertyCatalog.IsReservedId(m_nextPropertyId))
            {
                m_nextPropertyId++;
            }

            // Only DisplayName gets the suffix; Name is left as cloned.
            copy.DisplayName = source.DisplayName + " (copy)";

            int sourceIndex = m_propertyDefinitions.IndexOf(source);
            // The copy goes directly after its source. If IndexOf returned -1, the insert would
            // land at position 0.
            m_propertyDefinitions.Insert(sourceIndex + 1, copy);

            for (int index = 0; index < m_propertyDefinitions.Count; index++)
            {
                m_propertyDefinitions[index].SortOrder = index;
            }

            RefreshPropertyList();
            SelectPropertyById(copy.Id);
        }

        private void DeletePropertyMenuItem_Click(object sender, EventArgs e)
        {
            Log.WriteAlways("DeleteProperty", "DeletePropertyMenuItem_Click reached");
            DeleteSelectedProperty();
        }

        private void DeleteSelectedProperty()
        {
            var selected = m_propertyListBox.SelectedItem as PropertyPanelPropertyDefinition;
            Log.WriteAlways("DeleteProperty", $"DeleteSelectedProperty: SelectedItem='{selected?.Name}', definitionsCount={m_propertyDefinitions.Count}");
            if (selected == null)
            {
                return;
            }

            // Special definitions cannot be deleted; the refusal is only logged and the user sees
            // no message.
            if (IsSpecialPropertyDefinition(selected))
            {
                Log.WriteAlways("DeleteProperty", $"Delete blocked: property '{selected.Name}' (id={selected.Id}) is special");
                return;
            }

            // Find by ID to avoid Equals issues after editing fields
            int definitionsIndex = -1;
            for (int i = 0; i < m_propertyDefinitions.Count; i++)
            {
                if (m_propertyDefinitions[i].Id == selected.Id)
                {
                    definitionsIndex = i;
                    break;
                }
            }

            if (definitionsIndex < 0)
            {
                Log.WriteAlways("DeleteProperty", $"Delete failed: property '{selected.Name}' not found in definitions list");
                return;
            }

            Log.WriteAlways("DeleteProperty", $"Proceeding with delete: '{selected.Name}' (id={selected.Id}, definitionsIndex={definitionsIndex})");

            // Check for references before deleting
            int    deletedPropertyId   = selected.Id;
            string deletedPropertyName = selected.Name;
            // The warning is built before anything is removed. A null warning means nothing refers
            // to the property and the delete goes ahead without a prompt; Cancel or closing the
            // box leaves the list untouched.
            string warningMessage      = BuildDeletePropertyWarning(deletedPropertyId, deletedPropertyName);
            if (warningMessage != null &&
                MessageBox.Show(warningMessage, "Flow — Delete property?",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            {
                return;
            }

            m_propertyDefinitions.RemoveAt(definitionsIndex);

            for (int index = 0; index < m_propertyDefinitions.Count; index++)
            {
                m_propertyDefinitions[index].SortOrder = index;
            }

            // Cleanup runs after the removal, using the Id and Name saved earlier, because the
            // selected object is no longer in the list.
            CleanUpOrphanReferences(deletedPropertyId, deletedPropertyName);

            RefreshPropertyList();
            // The deleted item was the one being edited, so the editor and the list selection are
            // both cleared.
            ClearPropertyEditor(clearListSelection: true);
        }

        /// <summary>
        /// Linked-list and hide-if references are cleared by Id and by Name independently; name
        /// matches ignore case. Hide-if references are cleared here even though the warning lists
        /// only linked-list and group references.
        /// </summary>
        private void CleanUpOrphanReferences(int deletedPropertyId, string deletedPropertyName)
        {
            foreach (PropertyPanelPropertyDefinition prop in m_propertyDefinitions)
            {
                if (prop.LinkedListPropertyId == deletedPropertyId)
                {
                    prop.LinkedListPropertyId = null;
                }

                if (string.Equals(prop.LinkedListPropertyName, deletedPropertyName, StringComparison.OrdinalIgnoreCase))
                {
                    prop.LinkedListPropertyName = string.Empty;
                }

                if (prop.HideIfPropertyId == deletedPropertyId)
                {
                    prop.HideIfPropertyId = null;
                }

                if (string.Equals(prop.HideIfPropertyName, deletedPropertyName, StringComparison.OrdinalIgnoreCase))
                {
                    prop.HideIfPropertyName = string.Empty;
                }
            }

            // Group membership is held by the category control and is removed there by Id.
            m_docCategoryControl.RemovePropertyFromAllGroups(deletedPropertyId);
        }

        /// <summary>
        /// Returns null when nothing refers to the property, otherwise a confirmation text listing
        /// each reference.
        /// </summary>
        private string BuildDeletePropertyWarning(int deletedPropertyId, string deletedPropertyName)
        {
            var references = new System.Collections.Generic.List<string>();

            // Only list properties can link to other properties
            foreach (PropertyPanelPropertyDefinition prop in m_propertyDefinitions)
            {
                // The else-if counts a property linked both by Id and by name only once.
                if (prop.LinkedListPropertyId == deletedPropertyId)
                {
                    references.Add($"List property \"{prop.DisplayName}\" (linked list source)");
                }
                else if (string.Equals(prop.LinkedListPropertyName, deletedPropertyName, StringComparison.OrdinalIgnoreCase))
                {
                    references.Add($"List property \"{prop.DisplayName}\" (linked list source by name)");
                }
            }

            IReadOnlyList<string> docGroups = m_docCategoryControl.GetGroupsContainingProperty(deletedPropertyId);

            // For example, one linked list property plus two category groups gives "referenced in
            // 3 place(s)".
            int total = references.Count + docGroups.Count;
            if (total == 0)
            {
                return null;
            }

            var sb = new StringBuilder();
            sb.AppendLine($"The property \"{deletedPropertyName}\" is referenced in {total} place(s):");
            sb.AppendLine();
            foreach (string r in references)
                sb.AppendLine($"  • {r}");
            foreach (string g in docGroups)
                sb.AppendLine($"  • Document category group \"{g}\"");
            sb.AppendLine();
            sb.Append("Deleting this property will remove these references. Continue?");
            return sb.ToString();
        }

        private void EditorArrowButton_Paint(object sender, PaintEventArgs e)
        {
            Button button = sender as Button;
            if (button == null) return;

            // Load the chevron images once.
            Bitmap sourceImage = (button == m_movePropertyUpButton
                || button == m_moveListUpButton
                || button == m_moveListValueUpButton
                || button == m_docCategoryControl.MoveCategoryUpButton
                || button == m_docCategoryControl.MoveGroupUpButton
                || button == m_docCategoryControl.MoveGroupPropertyUpButton
                || button == m_docCategoryControl.MoveCategoryGroupUpButton)
                ? (m_arrowUpSourceImage ?? (m_arrowUpSourceImage = ThemeImageHelper.LoadResourceBitmap("Up.png")))
                : (m_arrowDownSourceImage ?? (m_arrowDownSourceImage = ThemeImageHelper.LoadResourceBitmap("Down.png")));

            // The background counts as dark when its brightness is below 0.5.
            bool isDark = m_currentColors.Background.GetBrightness() < 0.5f;
            Rectangle client = button.ClientRectangle;
            Color strongColor = isDark ? Color.FromArgb(155, 162, 175) : Color.FromArgb(110, 110, 110);

            // A disabled button gets a dim colour, a hovered button (cursor inside its client
            // area) gets full contrast, and any other button keeps the mid grey.
            if (!button.Enabled)
            {
                strongColor = isDark ? Color.FromArgb(80, 80, 80) : Color.FromArgb(180, 180, 180);
            }
            else if (button.ClientRectangle.Contains(button.PointToClient(Cursor.Position)))
            {
                strongColor = isDark ? Color.White : Color.Black;
            }

            // Draw at 16px, centred in the button.
            Bitmap bmp = ThemeImageHelper.CreateThemedBitmap(
                sourceImage,
                16,
                strongColor,
                forceOpaque: true);
            try
            {
                if (bmp != null)
                {
                    // Centring example: in a 24×24 button a 16×16 bitmap is drawn at (4, 4).
                    int x = (client.Width - bmp.Width) / 2;
                    int y = (client.Height - bmp.Height) / 2;
                    e.Graphics.DrawImage(bmp, x, y);
                }
            }
            finally
            {
                bmp?.Dispose();
            }
        }

        private static void SelectRelaxMode(ComboBox comboBox, MandatoryRelaxMode mode)
        {
            // The mode is matched against the combo items by its exact display string; when no
            // item matches, the first item is selected.
            string target = MandatoryRelaxModes.ToDisplayString(mode);
            for (int i = 0; i < comboBox.Items.Count; i++)
            {
                if (string.Equals(comboBox.Items[i]?.ToString(), target, StringComparison.Ordinal))
                {
                    comboBox.SelectedIndex = i;
                    return;
                }
            }
            comboBox.SelectedIndex = 0;
        }

        private static MandatoryRelaxMode GetSelectedRelaxMode(ComboBox comboBox)
        {
            // A null selected item is passed to Parse as null, so the result for no selection
            // depends on Parse.
            return MandatoryRelaxModes.Parse(comboBox.SelectedItem?.ToString());
        }

        private void LoadConfiguration()
        {
            PropertyToolsConfigurationData loadedConfiguration = PropertyToolsConfigurationStore.Load();
            m_loadedConfiguration = loadedConfiguration;
            // The dialog title follows the configured ribbon tab name.
            this.Text = loadedConfiguration.RibbonTabName + " Configuration";
            m_configurationFolderTextBox.Text       = loadedConfiguration.ConfigurationFolderPath;
            m_tabNameTextBox.Text                   = loadedConfiguration.RibbonTabName;
            m_propertyPanelTitleTextBox.Text        = loadedConfiguration.PropertyPanelTitle;
            m_aboutDialogLogoTextBox.Text           = loadedConfiguration.AboutDialogLogoPath;
            m_enableLoggingCheckBox.Checked           = loadedConfiguration.LoggingEnabled;
            m_allowEditingReadOnlyCheckBox.Checked    = loadedConfiguration.AllowEditingReadOnlyFiles;
            SelectRelaxMode(m_relaxMandatoryOnMultiSelectComboBox,
                            loadedConfiguration.RelaxMandatoryOnMultiSelect);
            SelectRelaxMode(m_relaxMandatoryOnSingleComponentComboBox,
                            loadedConfiguration.RelaxMandatoryOnSingleComponent);
            // The four colours are kept in fields rather than shown in a control.
            m_legacyAssemblyColor = loadedConfiguration.AssemblyColor;
            m_legacyPartColor     = loadedConfiguration.PartColor;
            m_legacyDrawingColor  = loadedConfiguration.DrawingColor;
            m_legacyOtherColor    = loadedConfiguration.OtherColor;

            // List definitions are loaded before property definitions. Groups are loaded before
            // the category control is given m_propertyDefinitions, and the categories come after
            // that.
            LoadListDefinitions(loadedConfiguration.ListDefinitions);
            LoadPropertyDefinitions(loadedConfiguration.PropertyDefinitions);
            m_docCategoryControl.LoadGroups(loadedConfiguration.PropertyPanelGroups);
            m_docCategoryControl.SetAvailableProperties(m_propertyDefinitions);
            m_docCategoryControl.LoadCategories(loadedConfiguration.DocumentCategories);
            RebuildColourRows(loadedConfiguration.DocumentCategories);

            // Sync document-type categories into the Drawing module page (if loaded)
            if (loadedConfiguration.DocumentCategories != null)
            {
                // The Drawing settings page is found by its full type name and given the
                // categories through reflection. If no page has that type, or it has no
                // SetCategories method, nothing happens.
                foreach (var mod in m_moduleTabs)
                {
                    if (mod.Item4.GetType().FullName == "DrawingModule.UI.DrawingSettingsPage")
                    {
                        mod.Item4.GetType().GetMethod("SetCategories")
                            ?.Invoke(mod.Item4, new object[] { loadedConfiguration.DocumentCategories });
                    }
                }
            }
            m_hoverShowThumbnailCheckBox.Checked    = loadedConfiguration.HoverShowThumbnail;
            SelectMassUnitOption(loadedConfiguration.MassUnit);
            SelectMassPrecisionOption(loadedConfiguration.MassPrecision);
            
            m_hoverTooltipOpacityTextBox.Text       = loadedConfiguration.HoverTooltipOpacityPercent.ToString();
            m_thicknessShowRayCheckBox.Checked       = loadedConfiguration.ThicknessShowRay;
            m_thicknessRayLengthTextBox.Text         = loadedConfiguration.ThicknessRayLengthMm.ToString();
            m_thicknessShowThumbnailCheckBox.Checked = loadedConfiguration.ThicknessShowThumbnail;
            m_thicknessTooltipOpacityTextBox.Text    = loadedConfiguration.ThicknessTooltipOpacityPercent.ToString();
            
            // IsDarkTheme is compared with != false, so both true and null select index 1; only an
            // explicit false selects index 0.
            m_colourModeComboBox.SelectedIndex       = (ThemeHelper.IsDarkTheme(m_propertyPanelManager.InventorApp) != false) ? 1 : 0;

            // Missing groups are replaced with an empty array, so the tooltip group options can
            // still be built.
            PopulateTooltipGroupOptions(loadedConfiguration.PropertyPanelGroups ?? Array.Empty<PropertyPanelGroupDefinition>());
            SelectTooltipGroupOption(m_hoverPropertyGroupComboBox, loadedConfiguration.HoverPropertyGroupId, loadedConfiguration.HoverPropertyGroup);
            SelectTooltipGroupOption(m_thicknessTooltipGroupComboBox, loadedConfiguration.ThicknessPropertyGroupId, loadedConfiguration.ThicknessPropertyGroup);

            // Module enable/disable checkboxes
            var disabledIds = loadedConfiguration.DisabledModuleIds;
            // Each module checkbox is checked unless its key appears in the disabled list, using
            // an ordinal comparison.
            foreach (var kvp in m_moduleEnabledCheckBoxes)
            {
                bool enabled = true;
                foreach (string id in disabledIds)
                {
                    if (string.Equals(id, kvp.Key, StringComparison.Ordinal))
                    {
                        enabled = false;
                        break;
                    }
                }
                // Non-licensed modules keep their current checkbox state.
                if (!IsNonLicensedModule(kvp.Key))
                    kvp.Value.Checked = enabled;
            }

            // The previews and labels are refreshed last, once every field and control holds the
            // loaded values.
            UpdateColourPreviews();
            UpdateLogFolderLinkLabel();
            UpdateThemeModeInfoLabel();
        }

        private void ApplyButton_Click(object sender, EventArgs e)
        {
            // Apply saves and keeps the dialog open; OK below saves and closes it.
            SaveConfiguration(closeDialog: false);
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            SaveConfiguration(closeDialog: true);
        }
    }
}
