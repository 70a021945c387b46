/*
 * Opens the configuration dialog from the ribbon and reports whether settings were saved. The
 * constructor stores the panel manager, the module lists and the licensing flags, and each new
 * dialog receives them. ExecuteInternal shows a loading screen while the dialog is built and
 * mirrors build progress on the Inventor status bar. It then shows the dialog modally and runs the
 * save callback only when the dialog closes with OK.
 */
using Inventor;
using PropertyTools.Modules;
using PropertyTools.UI;
using PropertyTools.Utilities;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PropertyTools.Commands;

internal sealed class ConfigurationButton : CommandButton
{
    private readonly PropertyPanelManager m_propertyPanelManager;
    private readonly IReadOnlyList<IPropertyToolsModule> m_modules;
    private readonly IReadOnlyList<ModuleMetadata> m_allModuleInfos;
    private readonly IReadOnlyCollection<string> m_nonLicensedModuleIds;
    private readonly bool m_disableNonLicensedModuleSettings;
    /// <summary>
    /// Invoked after the dialog closes with OK; may be null.
    /// </summary>
    private readonly Action? m_onConfigSaved;

    public ConfigurationButton(
        string clientId,
        PropertyPanelManager propertyPanelManager,
        IReadOnlyList<IPropertyToolsModule>? modules = null,
        IReadOnlyList<ModuleMetadata>? allModuleInfos = null,
        IReadOnlyCollection<string>? nonLicensedModuleIds = null,
        bool disableNonLicensedModuleSettings = false,
        Action? onConfigSaved = null)
           : base("Configuration",
               "PropertyTools:PropertyTools:ConfigurationCmd",
               CommandTypesEnum.kQueryOnlyCmdType,
               clientId,
               "Manage document categories, property groups, and dropdown lists, and configure Hover, Thickness, mass display, and logging. Set up the iLogic Rules module and control the ribbon tab name and appearance.",
               "Opens the Flow configuration dialog to set up the property panel and modules.",
               ButtonDisplayEnum.kDisplayTextInLearningMode,
               helpUrl: "https://flow.dorvivel.org/help#9-configuration")
    {
        m_propertyPanelManager = propertyPanelManager;
        // Null lists become empty arrays, so neither the dialog nor the step count below sees
        // null.
        m_modules = modules ?? Array.Empty<IPropertyToolsModule>();
        m_allModuleInfos = allModuleInfos ?? Array.Empty<ModuleMetadata>();
        m_nonLicensedModuleIds = nonLicensedModuleIds ?? Array.Empty<string>();
        m_disableNonLicensedModuleSettings = disableNonLicensedModuleSettings;
        m_onConfigSaved = onConfigSaved;
        RefreshAppearance();
    }

    /// <summary>
    /// Same theming as the other command buttons, using Config.png; does nothing if the image or
    /// the button definition is missing.
    /// </summary>
    internal void RefreshAppearance()
    {
        var iconColor = ThemeHelper.GetRibbonIconColor(InventorApplication);
        using var source = ThemeImageHelper.LoadResourceBitmap("Config.png");
        if (source is null || ButtonDefinition is null)
            return;

        using var standardIcon = ThemeImageHelper.CreateThemedBitmap(source, 16, iconColor, forceOpaque: false);
        using var largeIcon = ThemeImageHelper.CreateThemedBitmap(source, 32, iconColor, forceOpaque: false);
        ButtonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(standardIcon);
        ButtonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(largeIcon);
    }

    protected override void OnExecute(NameValueMap context)
    {
        ExecuteInternal();
    }

    /// <summary>
    /// Can also be called directly with a tab key so the dialog opens on that tab; a null or empty
    /// key keeps the dialog's default tab. Any exception while building or showing the dialog is
    /// logged and shown in an error message box instead of propagating.
    /// </summary>
    internal void ExecuteInternal(string? initialTabKey = null)
    {
        try
        {
            PropertyToolsLog.Write(nameof(ConfigurationButton), "Opening configuration dialog.");

            ConfigurationDialog dialog;
            using (var loadingScreen = new ConfigurationLoadingScreen())
            {
                // Refresh makes the loading screen paint before dialog construction starts on this
                // same thread.
                loadingScreen.Show();
                loadingScreen.Refresh();

                // Six fixed steps, one per module, and two more; with three modules the screen
                // expects 11 reports.
                var totalSteps = 6 + (m_modules?.Count ?? 0) + 2;
                loadingScreen.SetTotalSteps(totalSteps);

                dialog = new ConfigurationDialog(
                    m_propertyPanelManager,
                    m_modules,
                    m_allModuleInfos,
                    m_nonLicensedModuleIds,
                    m_disableNonLicensedModuleSettings,
                    step =>
                    {
                        loadingScreen.ReportStep(step);
                        // Status bar writes are best effort: a null application or a failing call
                        // is swallowed, so progress reporting cannot abort building the dialog.
                        try { InventorApplication.StatusBarText = step ?? string.Empty; } catch { }
                    });
            }

            // The loading screen is already disposed here; this clears the last progress text left
            // on the status bar.
            try { InventorApplication.StatusBarText = string.Empty; } catch { }

            using (dialog)
            {
                if (!string.IsNullOrEmpty(initialTabKey))
                    dialog.ShowTab(initialTabKey!);
                var result = dialog.ShowDialog();
                // The donation dialog opens only after the configuration dialog has closed,
                // whatever the result was.
                if (dialog.OpenDonationDialogRequested)
                    AboutDialog.ShowDonationDialog();
                PropertyToolsLog.Write(nameof(ConfigurationButton), $"Configuration dialog closed with result '{result}'.");
                if (result == DialogResult.OK)
                    m_onConfigSaved?.Invoke();
            }
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write(nameof(ConfigurationButton), "Opening configuration dialog failed.", ex);
            MessageBox.Show(
                $"Opening the configuration dialog failed:\n{ex.Message}",
                "Flow",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}
