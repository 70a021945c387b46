/*
 * Validates and saves the configuration dialog's settings, themes its controls and switches
 * between its tab pages. SaveConfiguration checks the text inputs and asks
 * HasPendingMainConfigurationChanges whether anything differs from m_loadedConfiguration. That
 * answer picks a full save, a logging-only save or reuse of the loaded data. The result is then
 * pushed to logging, the property panel, the colour rows, the module pages and the ribbon.
 * ApplyTheme reads panel colours from Inventor into m_currentColors and walks the control tree
 * through ApplyThemeToControl, which uses IsTabContentControl to choose surface or background
 * colours. ShowTab shows the page whose key matches and brings it to the front.
 */
using Inventor;
using Microsoft.Win32;
using PropertyTools.Configuration;
using PropertyTools.Modules;
using PropertyTools.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using Color = System.Drawing.Color;

namespace PropertyTools.UI
{
    internal sealed partial class ConfigurationDialog : Form
    {
        /// <summary>
        /// When closeDialog is true a successful save closes the dialog with OK; when false the
        /// dialog stays open. Checks run in order: folder, tab name, panel title, committing
        /// property edits, then the numeric fields. The first failure shows a warning and returns
        /// before anything is written.
        /// </summary>
        private void SaveConfiguration(bool closeDialog)
        {
            // The ?. makes a null Text give null, which IsNullOrWhiteSpace rejects below. The logo
            // path is never checked, so null or empty passes straight through to the comparison
            // and the store.
            var configurationFolderPath = m_configurationFolderTextBox.Text?.Trim();
            var propertyPanelTitle = m_propertyPanelTitleTextBox.Text?.Trim();
            var tabName = m_tabNameTextBox.Text?.Trim();
            var aboutDialogLogoPath = m_aboutDialogLogoTextBox.Text?.Trim();

            if (string.IsNullOrWhiteSpace(configurationFolderPath))
            {
                MessageBox.Show("Please select a configuration folder.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(tabName))
            {
                MessageBox.Show("Please enter a tab name.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(propertyPanelTitle))
            {
                MessageBox.Show("Please enter a property panel name.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A failed commit stops the save here, before the definitions are built or anything is
            // written.
            if (!TryCommitPropertyEdits(false))
            {
                return;
            }

            // Unit and precision are parsed from the display text of the selected items, so the
            // combo items must carry text that these parsers accept.
            var unit = MassDisplayOptions.ParseUnitDisplayName(Convert.ToString(m_massUnitComboBox.SelectedItem));
            var precision = MassDisplayOptions.ParsePrecisionDisplayName(Convert.ToString(m_massPrecisionComboBox.SelectedItem));
            // Any whole number from 0 up is accepted with no upper limit. For example "0" passes,
            // while "-1", "2.5" or an empty box fail.
            if (!int.TryParse(m_thicknessRayLengthTextBox.Text?.Trim(), out var thicknessRayLengthMm) || thicknessRayLengthMm < 0)
            {
                MessageBox.Show(this, "Please enter 0 or a positive integer for the orange attack ray length.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The range is inclusive: "75" and "100" pass, "74" and "101" fail. Thickness opacity
            // below uses the same range.
            if (!int.TryParse(m_hoverTooltipOpacityTextBox.Text?.Trim(), out var hoverTooltipOpacityPercent) || hoverTooltipOpacityPercent < 75 || hoverTooltipOpacityPercent > 100)
            {
                MessageBox.Show(this, "Please enter a whole number from 75 to 100 for Hover tooltip opacity.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!int.TryParse(m_thicknessTooltipOpacityTextBox.Text?.Trim(), out var thicknessTooltipOpacityPercent) || thicknessTooltipOpacityPercent < 75 || thicknessTooltipOpacityPercent > 100)
            {
                MessageBox.Show(this, "Please enter a whole number from 75 to 100 for Thickness tooltip opacity.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only the exception types caught below are turned into message boxes; any other type
            // propagates to the caller.
            try
            {
                // A module is listed as disabled only when it is not non-licensed and its box is
                // unchecked. Non-licensed modules never enter the set, whatever their checkbox
                // shows. Ordinal comparison keeps ids case-sensitive.
                var disabledModuleIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var kvp in m_moduleEnabledCheckBoxes)
                {
                    if (!IsNonLicensedModule(kvp.Key) && !kvp.Value.Checked)
                    {
                        disabledModuleIds.Add(kvp.Key);
                    }
                }

                var categories = BuildCategoriesWithColours();
                var propertyDefinitions = BuildPropertyDefinitionsForSave();
                var listDefinitions = BuildListDefinitionsForSave();
                var propertyGroups = m_docCategoryControl.GetGroups();
                // When nothing usable is selected, a fallback with a null id and the name "Default
                // properties" stands in. The comparison below treats a stored null name as that
                // same name.
                var hoverPropertyGroupOption = m_hoverPropertyGroupComboBox.SelectedItem as TooltipGroupOption ?? new TooltipGroupOption(null, "Default properties", "Default properties");
                var thicknessTooltipGroupOption = m_thicknessTooltipGroupComboBox.SelectedItem as TooltipGroupOption ?? new TooltipGroupOption(null, "Default properties", "Default properties");
                // The resolved options replace the selections, so the values compared and saved
                // are the resolved ones rather than the raw combo items.
                hoverPropertyGroupOption = ResolveTooltipGroupOption(propertyGroups, hoverPropertyGroupOption);
                thicknessTooltipGroupOption = ResolveTooltipGroupOption(propertyGroups, thicknessTooltipGroupOption);
                var hoverShowThumbnail = m_hoverShowThumbnailCheckBox.Checked;

                // Compares every saved setting except logging, which is checked on its own line
                // below so that a logging-only change can take the lighter save path.
                var hasMainChanges = HasPendingMainConfigurationChanges(configurationFolderPath, propertyPanelTitle, tabName, aboutDialogLogoPath, categories, propertyDefinitions, listDefinitions, propertyGroups, disabledModuleIds, unit, precision, thicknessRayLengthMm, hoverTooltipOpacityPercent, thicknessTooltipOpacityPercent, hoverPropertyGroupOption, thicknessTooltipGroupOption);
                // With no loaded configuration, this always counts as a change.
                var hasGlobalChanges = m_loadedConfiguration == null || m_loadedConfiguration.LoggingEnabled != m_enableLoggingCheckBox.Checked;

                // This flag has no control in the dialog, so it is carried over from the loaded
                // data, or false when nothing was loaded.
                var debugVisible = m_loadedConfiguration?.ShowDebugPropertyPanelGroups ?? false;
                PropertyToolsConfigurationData updated;
                // Three outcomes: with no main change but a logging change, only global settings
                // are written. With neither, nothing is written and the loaded data, or a fresh
                // Load, is reused. With any main change, Save writes everything, including the
                // logging flag.
                if (!hasMainChanges)
                {
                    updated = hasGlobalChanges
                        ? PropertyToolsConfigurationStore.SaveGlobalSettings(configurationFolderPath, m_enableLoggingCheckBox.Checked)
                        : (m_loadedConfiguration ?? PropertyToolsConfigurationStore.Load());
                }
                else
                {
                    // The four legacy colours come from fields, not controls, and are passed
                    // through unchanged. Group names and ids come from the resolved tooltip
                    // options.
                    updated = PropertyToolsConfigurationStore.Save(
                    configurationFolderPath,
                    propertyPanelTitle,
                    tabName,
                    aboutDialogLogoPath,
                    m_enableLoggingCheckBox.Checked,
                    m_legacyOtherColor,
                    m_legacyAssemblyColor,
                    m_legacyPartColor,
                    m_legacyDrawingColor,
                    debugVisible,
                    m_allowEditingReadOnlyCheckBox.Checked,
                    GetSelectedRelaxMode(m_relaxMandatoryOnMultiSelectComboBox),
                    GetSelectedRelaxMode(m_relaxMandatoryOnSingleComponentComboBox),
                    unit,
                    precision,
                    propertyDefinitions,
                    listDefinitions,
                    categories,
                    propertyGroups,
                    m_thicknessShowRayCheckBox.Checked,
                    thicknessRayLengthMm,
                    hoverShowThumbnail,
                    hoverTooltipOpacityPercent,
                    hoverPropertyGroupOption.GroupName,
                    hoverPropertyGroupOption.GroupId,
                    m_thicknessShowThumbnailCheckBox.Checked,
                    thicknessTooltipOpacityPercent,
                    thicknessTooltipGroupOption.GroupName,
                    thicknessTooltipGroupOption.GroupId,
                    disabledModuleIds);
                }

                // The saved data is applied to logging and the property panel before it becomes
                // m_loadedConfiguration. The next save's change detection therefore compares
                // against what the store returned, not against the controls.
                PropertyToolsLog.ApplyConfiguration(updated);
                m_propertyPanelManager.ApplyConfiguration(updated);
                m_loadedConfiguration = updated;
                // Colour rows are rebuilt from the categories returned by the store, so the tab
                // shows the stored state.
                RebuildColourRows(updated.DocumentCategories);
                UpdateColourPreviews();
                // Module settings pages save on every successful path, even when no main or
                // logging change was found. Change detection does not cover their edits.
                foreach (var moduleTab in m_moduleTabs)
                {
                    if (moduleTab.Content is IModuleSettingsPage modulePage)
                    {
                        modulePage.Save();
                    }
                }
                // Runs last, after every setting is applied. Ribbon refresh failures are swallowed
                // inside, so they do not undo or report a failed save.
                TryRefreshRibbonAfterConfigurationSave();

                // On close, the notice shows if it was never shown or if something was actually
                // written. A repeat close with no changes skips it.
                if (closeDialog)
                {
                    if (!m_applyMessageShown || hasMainChanges || hasGlobalChanges)
                    {
                        m_applyMessageShown = true;
                        MessageBox.Show(this, "Configuration applied.\nRemember to use save button before applying changes in property edits, List edits, Document category edits, group edits etc.\nSome changes may require Inventor restart to apply.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }

                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }

                // Apply without closing shows the notice only once per dialog instance;
                // m_applyMessageShown stays true afterwards.
                if (!m_applyMessageShown)
                {
                    m_applyMessageShown = true;
                    MessageBox.Show(this, "Configuration applied.\nRemember to use save button before applying changes in property edits, List edits, Document category edits, group edits etc.\nSome changes may require Inventor restart to apply.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (ArgumentException exception)
            {
                // Argument problems are treated as bad input and shown as warnings. IO, access,
                // invalid-operation and XML failures are shown as errors. In each case the dialog
                // stays open.
                MessageBox.Show(exception.Message, "Flow", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (IOException exception)
            {
                MessageBox.Show(exception.Message, "Flow", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (UnauthorizedAccessException exception)
            {
                MessageBox.Show(exception.Message, "Flow", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (InvalidOperationException exception)
            {
                MessageBox.Show(exception.Message, "Flow", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (XmlException exception)
            {
                MessageBox.Show(exception.Message, "Flow", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns true when nothing is loaded. Otherwise it returns true as soon as any single
        /// setting differs from m_loadedConfiguration. Stored strings are trimmed to match the
        /// trimmed inputs, so a stored " Tab" equals "Tab". Folder and logo paths ignore case; the
        /// panel title and tab name do not.
        /// </summary>
        private bool HasPendingMainConfigurationChanges(string configurationFolderPath, string propertyPanelTitle, string tabName, string aboutDialogLogoPath, IReadOnlyList<DocumentCategoryDefinition> categories, IReadOnlyList<PropertyPanelPropertyDefinition> propertyDefinitions, IReadOnlyList<PropertyPanelListDefinition> listDefinitions, IReadOnlyList<PropertyPanelGroupDefinition> propertyGroups, IReadOnlyCollection<string> disabledModuleIds, MassDisplayUnitOption massUnit, MassDisplayPrecisionOption massPrecision, int thicknessRayLengthMm, int hoverTooltipOpacityPercent, int thicknessTooltipOpacityPercent, TooltipGroupOption hoverPropertyGroup, TooltipGroupOption thicknessTooltipGroup)
        {
            if (m_loadedConfiguration == null)
            {
                return true;
            }

            var sameFolder = string.Equals(m_loadedConfiguration.ConfigurationFolderPath?.Trim(), configurationFolderPath, StringComparison.OrdinalIgnoreCase);
            var samePropertyPanelTitle = string.Equals(m_loadedConfiguration.PropertyPanelTitle?.Trim(), propertyPanelTitle, StringComparison.Ordinal);
            var sameTabName = string.Equals(m_loadedConfiguration.RibbonTabName?.Trim(), tabName, StringComparison.Ordinal);
            var sameAboutLogo = string.Equals(m_loadedConfiguration.AboutDialogLogoPath?.Trim(), aboutDialogLogoPath, StringComparison.OrdinalIgnoreCase);
            // The colours are compared with the legacy fields, the same values that Save receives.
            var sameColours = m_loadedConfiguration.OtherColor == m_legacyOtherColor
                && m_loadedConfiguration.AssemblyColor == m_legacyAssemblyColor
                && m_loadedConfiguration.PartColor == m_legacyPartColor
                && m_loadedConfiguration.DrawingColor == m_legacyDrawingColor;
            var sameReadOnlyEdit = m_loadedConfiguration.AllowEditingReadOnlyFiles == m_allowEditingReadOnlyCheckBox.Checked;
            var sameRelaxMulti = m_loadedConfiguration.RelaxMandatoryOnMultiSelect == GetSelectedRelaxMode(m_relaxMandatoryOnMultiSelectComboBox);
            var sameRelaxSingle = m_loadedConfiguration.RelaxMandatoryOnSingleComponent == GetSelectedRelaxMode(m_relaxMandatoryOnSingleComponentComboBox);
            var sameMassUnit = m_loadedConfiguration.MassUnit == massUnit;
            var sameMassPrecision = m_loadedConfiguration.MassPrecision == massPrecision;
            // Definitions, lists, categories and groups are compared through the helper methods
            // rather than by reference, since the lists passed in are freshly built on each save.
            var sameProperties = ArePropertyDefinitionsEqual(m_loadedConfiguration.PropertyDefinitions, propertyDefinitions);
            var sameLists = AreListDefinitionsEqual(m_loadedConfiguration.ListDefinitions, listDefinitions);
            var sameCategories = AreDocumentCategoriesEqual(m_loadedConfiguration.DocumentCategories, categories);
            var sameGroups = ArePropertyGroupsEqual(m_loadedConfiguration.PropertyPanelGroups, propertyGroups);
            var sameHoverShowThumbnail = m_loadedConfiguration.HoverShowThumbnail == m_hoverShowThumbnailCheckBox.Checked;
            var sameHoverOpacity = m_loadedConfiguration.HoverTooltipOpacityPercent == hoverTooltipOpacityPercent;
            var sameThicknessShowRay = m_loadedConfiguration.ThicknessShowRay == m_thicknessShowRayCheckBox.Checked;
            var sameThicknessRayLength = m_loadedConfiguration.ThicknessRayLengthMm == thicknessRayLengthMm;
            var sameThicknessShowThumbnail = m_loadedConfiguration.ThicknessShowThumbnail == m_thicknessShowThumbnailCheckBox.Checked;
            var sameThicknessOpacity = m_loadedConfiguration.ThicknessTooltipOpacityPercent == thicknessTooltipOpacityPercent;
            // Ids compare with ==, so a null id on both sides counts as equal. The fallback option
            // has a null id.
            var sameHoverGroupIds = m_loadedConfiguration.HoverPropertyGroupId == hoverPropertyGroup?.GroupId;
            // A null name on either side is read as "Default properties". A stored null and the
            // fallback option therefore count as the same group.
            var sameHoverGroupNames = string.Equals(m_loadedConfiguration.HoverPropertyGroup ?? "Default properties", hoverPropertyGroup?.GroupName ?? "Default properties", StringComparison.Ordinal);
            var sameThicknessGroupIds = m_loadedConfiguration.ThicknessPropertyGroupId == thicknessTooltipGroup?.GroupId;
            var sameThicknessGroupNames = string.Equals(m_loadedConfiguration.ThicknessPropertyGroup ?? "Default properties", thicknessTooltipGroup?.GroupName ?? "Default properties", StringComparison.Ordinal);
            var sameModules = AreStringSetsEqual(m_loadedConfiguration.DisabledModuleIds, disabledModuleIds);

            // A single negated conjunction: one false comparison makes the result true.
            return !(sameFolder
                && samePropertyPanelTitle
                && sameTabName
                && sameAboutLogo
                && sameColours
                && sameReadOnlyEdit
                && sameRelaxMulti
                && sameRelaxSingle
                && sameMassUnit
                && sameMassPrecision
                && sameProperties
                && sameLists
                && sameCategories
                && sameGroups
                && sameHoverShowThumbnail
                && sameHoverOpacity
                && sameThicknessShowRay
                && sameThicknessRayLength
                && sameThicknessShowThumbnail
                && sameThicknessOpacity
                && sameHoverGroupIds
                && sameHoverGroupNames
                && sameThicknessGroupIds
                && sameThicknessGroupNames
                && sameModules);
        }

        /// <summary>
        /// Refreshes the ribbon with Inventor's application and the add-in's class id. COM and
        /// invalid-operation failures are ignored so that a ribbon problem cannot turn a completed
        /// save into an error message. Other exception types still propagate.
        /// </summary>
        private void TryRefreshRibbonAfterConfigurationSave()
        {
            try
            {
                RibbonSetup.RefreshRibbonUI(AddInServer.InventorApp, AddInServer.AddInCLSID);
            }
            catch (COMException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Grows the dialog by however much the two header panels together exceed 60 pixels. For
        /// example, headers of 88 pixels add 28 to both the client height and the minimum height.
        /// Each call adds the excess again, so calling it twice grows the dialog twice.
        /// </summary>
        private void AdjustDialogHeightForWrappedTabs()
        {
            var headerPanelHeight = m_tabHeaderPanel.Height + m_moduleTabHeaderPanel.Height;
            const int singleRowHeaderHeight = 60;
            if (headerPanelHeight <= singleRowHeaderHeight)
            {
                return;
            }

            var extraHeight = headerPanelHeight - singleRowHeaderHeight;
            ClientSize = new Size(ClientSize.Width, ClientSize.Height + extraHeight);
            MinimumSize = new Size(MinimumSize.Width, MinimumSize.Height + extraHeight);
        }

        /// <summary>
        /// Without an Inventor application the previous m_currentColors is kept. The generic
        /// recursive pass runs first; the lines after it override specific panels, pages, the group
        /// box and the list view that the pass coloured by generic rules.
        /// </summary>
        private void ApplyTheme()
        {
            if (AddInServer.InventorApp != null)
            {
                m_currentColors = ThemeHelper.GetPanelColors(AddInServer.InventorApp);
            }

            // Dialog background and text
            BackColor = m_currentColors.Background;
            ForeColor = m_currentColors.ForegroundText;

            // Recursively theme all controls
            ApplyThemeToControl(this);

            // Tab header panel background
            m_tabHeaderPanel.BackColor = m_currentColors.Background;
            m_moduleTabHeaderPanel.BackColor = m_currentColors.Background;
            // The border panel sits behind the content area, so its outline colour shows as a
            // frame around the tab body.
            m_tabBodyBorderPanel.BackColor = GetTabOutlineColor();
            m_tabContentPanel.BackColor = m_currentColors.SurfaceBackground;
            m_generalTabPage.BackColor = m_currentColors.SurfaceBackground;
            m_colourTabPage.BackColor = m_currentColors.SurfaceBackground;
            m_propertiesTabPage.BackColor = m_currentColors.SurfaceBackground;
            m_listsTabPage.BackColor = m_currentColors.SurfaceBackground;
            m_docCategoryTabPage.BackColor = m_currentColors.SurfaceBackground;
            m_otherTabPage.BackColor = m_currentColors.SurfaceBackground;

            // Property editor groupbox panel
            m_propertyEditorGroupBox.BackColor = m_currentColors.SurfaceBackground;
            m_propertyEditorGroupBox.ForeColor = m_currentColors.ForegroundText;

            // Linked list mappings listview
            m_linkedListMappingsListView.BackColor = m_currentColors.TextBoxBackground;
            m_linkedListMappingsListView.ForeColor = m_currentColors.TextBoxForeground;

            // Runs after m_currentColors is set, because the colour previews and the icon tint
            // read from it. The tab buttons were skipped by the recursive pass.
            UpdateTabButtonAppearance();
            UpdateColourPreviews();
            UpdateDialogIcon();
            // Theme mode info label
            m_themeModeInfoLabel.BackColor = m_currentColors.SurfaceBackground;
            m_themeModeInfoLabel.ForeColor = m_currentColors.ForegroundText;
        }

        /// <summary>
        /// An expired core or reseller licence overrides the working state when the text is chosen.
        /// Any state other than Freeware or Donation gets the licensed text. The label counts as
        /// clickable only for Freeware or Donation without an expired licence. That flag goes into
        /// Tag for the click handler, and the hand cursor marks it.
        /// </summary>
        private void UpdateThemeModeInfoLabel()
        {
            var state = LicenseHelper.CurrentWorkingState;
            var hasExpiredCoreOrResellerLicense = LicenseHelper.HasExpiredCoreOrResellerLicense;
            var isDefaultFreewareTheme = (state == AddonWorkingState.Freeware || state == AddonWorkingState.Donation) && !hasExpiredCoreOrResellerLicense;
            if (hasExpiredCoreOrResellerLicense)
            {
                m_themeModeInfoLabel.Text = Properties.Resources.ConfigurationDialog_ExpiredPremiumThemeInfoText;
            }
            else
            {
                m_themeModeInfoLabel.Text = state switch
                {
                    AddonWorkingState.Freeware => Properties.Resources.ConfigurationDialog_FreewareThemeInfoText,
                    AddonWorkingState.Donation => Properties.Resources.ConfigurationDialog_DonationThemeInfoText,
                    _ => Properties.Resources.ConfigurationDialog_LicensedThemeInfoText,
                };
            }

            m_themeModeInfoLabel.Cursor = isDefaultFreewareTheme ? Cursors.Hand : Cursors.Default;
            m_themeModeInfoLabel.Tag = isDefaultFreewareTheme;
            UpdateHoverThicknessLicenceGate();
        }

        /// <summary>
        /// When the licence does not allow hover and thickness features, the whole m_otherLayout is
        /// disabled, and with it every control inside.
        /// </summary>
        private void UpdateHoverThicknessLicenceGate()
        {
            var otherGateEnabled = LicenseHelper.AllowsHoverAndThickness;
            m_otherLayout.Enabled = otherGateEnabled;
        }

        /// <summary>
        /// Acts only when Tag holds true, as set by UpdateThemeModeInfoLabel. It sets
        /// OpenDonationDialogRequested and closes with Cancel, so nothing is saved.
        /// </summary>
        private void ThemeModeInfoLabel_Click(object? sender, EventArgs e)
        {
            if (m_themeModeInfoLabel.Tag is not bool isDefaultFreewareTheme || !isDefaultFreewareTheme)
            {
                return;
            }

            OpenDonationDialogRequested = true;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// FlatStyle must be Flat for the FlatAppearance border, hover and pressed colours to take
        /// effect in WinForms.
        /// </summary>
        private void ApplyThemeToButton(Button button)
        {
            ArgumentNullException.ThrowIfNull(button);

            button.BackColor = m_currentColors.ButtonBackground;
            button.ForeColor = m_currentColors.ButtonForeground;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = m_currentColors.ButtonBorder;
            button.FlatAppearance.MouseOverBackColor = m_currentColors.ButtonHoverBackground;
            button.FlatAppearance.MouseDownBackColor = m_currentColors.ButtonPressedBackground;
        }

        /// <summary>
        /// Depth-first: it themes each child and then recurses into it, but it never themes the
        /// control passed in. Case order matters. The tab-button guard must come before the general
        /// Button case. LinkLabel derives from Label, so its case must come before Label.
        /// </summary>
        private void ApplyThemeToControl(Control control)
        {
            ArgumentNullException.ThrowIfNull(control);
            foreach (Control child in control.Controls)
            {
                switch (child)
                {
                    // Tab buttons, built-in and module, are left untouched here. Recursion into
                    // them still happens below.
                    case Button button when button == m_generalTabButton
                        || button == m_colourTabButton
                        || button == m_propertiesTabButton
                        || button == m_listsTabButton
                        || button == m_docCategoryTabButton
                        || button == m_groupsTabButton
                        || button == m_otherTabButton
                        || m_moduleTabs.Exists(m => m.Button == button):
                        break;
                    case Button button:
                    {
                        ApplyThemeToButton(button);
                        break;
                    }
                    case CheckBox checkBox:
                        // The parent decides the colour: inside a tab page or the content panel
                        // gives the surface colour, anywhere else gives the dialog background.
                        checkBox.BackColor = IsTabContentControl(checkBox.Parent) ? m_currentColors.SurfaceBackground : m_currentColors.Background;
                        checkBox.ForeColor = m_currentColors.ForegroundText;
                        break;

                    case ComboBox comboBox:
                        comboBox.BackColor = m_currentColors.TextBoxBackground;
                        comboBox.ForeColor = m_currentColors.TextBoxForeground;
                        break;

                    case LinkLabel linkLabel:
                        var tabSurface = IsTabContentControl(linkLabel.Parent) ? m_currentColors.SurfaceBackground : m_currentColors.Background;
                        linkLabel.BackColor = tabSurface;
                        // A dark surface (brightness below 0.5) gets a light blue link colour and
                        // a light surface gets a darker blue. All three link states use the same
                        // colour.
                        var linkColor = tabSurface.GetBrightness() < 0.5f
                            ? Color.FromArgb(140, 180, 255)
                            : Color.FromArgb(0, 102, 204);
                        linkLabel.LinkColor = linkColor;
                        linkLabel.ActiveLinkColor = linkColor;
                        linkLabel.VisitedLinkColor = linkColor;
                        linkLabel.ForeColor = m_currentColors.LabelText;
                        break;

                    case Label label:
                        label.BackColor = IsTabContentControl(label.Parent) ? m_currentColors.SurfaceBackground : m_currentColors.Background;
                        label.ForeColor = m_currentColors.LabelText;
                        break;

                    case TextBox textBox:
                        textBox.BackColor = m_currentColors.TextBoxBackground;
                        textBox.ForeColor = m_currentColors.TextBoxForeground;
                        textBox.BorderStyle = BorderStyle.FixedSingle;
                        break;

                    case ListBox listBox:
                        listBox.BackColor = m_currentColors.TextBoxBackground;
                        listBox.ForeColor = m_currentColors.TextBoxForeground;
                        listBox.BorderStyle = BorderStyle.FixedSingle;
                        break;

                    default:
                        // Unlike the cases above, this one tests the child itself, so the tab
                        // pages and the content panel receive the surface colour themselves.
                        child.BackColor = IsTabContentControl(child) ? m_currentColors.SurfaceBackground : m_currentColors.Background;
                        child.ForeColor = m_currentColors.ForegroundText;
                        break;
                }

                ApplyThemeToControl(child);
            }
        }

        /// <summary>
        /// The key serves as both caption and Tag, and TabButton_Click reads the Tag. Each call
        /// attaches another Click handler, so configuring the same button twice runs ShowTab twice
        /// per click.
        /// </summary>
        private void ConfigureTabButton(Button button, string tabKey)
        {
            ArgumentNullException.ThrowIfNull(button);
            ArgumentException.ThrowIfNullOrWhiteSpace(tabKey);

            button.AutoSize = true;
            button.MinimumSize = new Size(92, 28);
            button.Margin = new Padding(0, 0, 4, 0);
            button.Padding = new Padding(8, 0, 8, 0);
            button.Text = tabKey;
            button.Tag = tabKey;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 1;
            button.Click += TabButton_Click;
        }

        /// <summary>
        /// Walks up from the control itself through its parents. Null, or a chain that never
        /// reaches a tab page or the content panel, gives false.
        /// </summary>
        private bool IsTabContentControl(Control? control)
        {
            for (var current = control; current != null; current = current.Parent)
            {
                if (current == m_generalTabPage
                    || current == m_colourTabPage
                    || current == m_propertiesTabPage
                    || current == m_listsTabPage
                    || current == m_docCategoryTabPage
                    || current == m_otherTabPage
                    || current == m_tabContentPanel)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The category and group tabs share one page and one DocCategoryControl, told apart by
        /// display mode. Available properties are refreshed from m_propertyDefinitions each time
        /// one of them opens. An unknown key hides every built-in and module page.
        /// </summary>
        internal void ShowTab(string tabKey)
        {
            m_activeTabKey = tabKey;
            if (string.Equals(tabKey, DocCategoryTabKey, StringComparison.Ordinal) || string.Equals(tabKey, GroupsTabKey, StringComparison.Ordinal))
            {
                m_docCategoryControl.SetAvailableProperties(m_propertyDefinitions);
                m_docCategoryControl.SetDisplayMode(string.Equals(tabKey, GroupsTabKey, StringComparison.Ordinal)
                    ? DocCategoryControl.DisplayMode.GroupsOnly
                    : DocCategoryControl.DisplayMode.CategoriesOnly);
            }

            m_generalTabPage.Visible = string.Equals(tabKey, GeneralTabKey, StringComparison.Ordinal);
            m_colourTabPage.Visible = string.Equals(tabKey, ColourTabKey, StringComparison.Ordinal);
            m_propertiesTabPage.Visible = string.Equals(tabKey, PropertiesTabKey, StringComparison.Ordinal);
            m_listsTabPage.Visible = string.Equals(tabKey, ListsTabKey, StringComparison.Ordinal);
            m_docCategoryTabPage.Visible = string.Equals(tabKey, DocCategoryTabKey, StringComparison.Ordinal)
                || string.Equals(tabKey, GroupsTabKey, StringComparison.Ordinal);
            m_otherTabPage.Visible = string.Equals(tabKey, OtherTabKey, StringComparison.Ordinal);
            // The pages share a container, so the visible one is brought to the front of the
            // z-order to draw above its siblings.
            if (m_generalTabPage.Visible)
                m_generalTabPage.BringToFront();
            if (m_colourTabPage.Visible)
                m_colourTabPage.BringToFront();
            if (m_propertiesTabPage.Visible)
                m_propertiesTabPage.BringToFront();
            if (m_listsTabPage.Visible)
                m_listsTabPage.BringToFront();
            if (m_docCategoryTabPage.Visible)
                m_docCategoryTabPage.BringToFront();
            if (m_otherTabPage.Visible)
                m_otherTabPage.BringToFront();
            // Module pages follow the same rule by comparing with their own TabKey.
            foreach (var moduleTab in m_moduleTabs)
            {
                var isVisible = string.Equals(tabKey, moduleTab.TabKey, StringComparison.Ordinal);
                moduleTab.Page.Visible = isVisible;
                if (isVisible)
                {
                    moduleTab.Page.BringToFront();
                }
            }
            UpdateTabButtonAppearance();
            UpdateBuildInfoLabel();
        }

        /// <summary>
        /// Reacts only to buttons whose Tag is a string, as ConfigureTabButton sets.
        /// </summary>
        private void TabButton_Click(object? sender, EventArgs e)
        {
            if (sender is Button button && button.Tag is string tabKey)
            {
                ShowTab(tabKey);
            }
        }

        /// <summary>
        /// The source image loads once and is then cached; if the resource is missing, the current
        /// icon stays unchanged. A 16-pixel copy is tinted with the label colour.
        /// </summary>
        private void UpdateDialogIcon()
        {
            if (m_dialogIconSourceImage == null)
            {
                m_dialogIconSourceImage = ThemeImageHelper.LoadResourceBitmap("Config.png");
            }

            if (m_dialogIconSourceImage == null)
            {
                return;
            }

            using var themedBitmap = ThemeImageHelper.CreateThemedBitmap(m_dialogIconSourceImage, 16, m_currentColors.LabelText);
            // GetHicon creates an unmanaged handle that FromHandle does not own. The clone makes
            // an independent Icon before DestroyIcon frees the handle, and the finally block frees
            // it even if cloning throws.
            var iconHandle = themedBitmap.GetHicon();
            Icon? clonedIcon = null;
            try
            {
                clonedIcon = (Icon)System.Drawing.Icon.FromHandle(iconHandle).Clone();
            }
            finally
            {
                _ = DestroyIcon(iconHandle);
            }

            // The old icon is disposed only after the form points to the new one, so the form
            // never refers to a disposed icon.
            var oldIcon = m_dialogIcon;
            m_dialogIcon = clonedIcon;
            Icon = m_dialogIcon;
            oldIcon?.Dispose();
        }

    }
}
