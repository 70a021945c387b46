using System.Windows.Forms;

namespace PropertyTools.Modules
{
    /// <summary>
    /// Describes an optional settings tab contributed by an addon module.
    /// </summary>
    public sealed class ExtraSettingsTab
    {
        /// <summary>
        /// Creates a new settings-tab descriptor.
        /// </summary>
        /// <param name="displayLabel">The label displayed on the settings tab button.</param>
        /// <param name="settingsPage">The control displayed for this tab.</param>
        /// <param name="helpFileName">Optional help file name for this tab.</param>
        public ExtraSettingsTab(string displayLabel, Control settingsPage, string? helpFileName = null)
        {
            // Values are stored exactly as given. A null help file name means the tab has no help.
            // The settings page control is kept as passed, and this descriptor does not dispose
            // it.
            DisplayLabel = displayLabel;
            SettingsPage = settingsPage;
            HelpFileName = helpFileName;
        }

        /// <summary>
        /// Gets the visible tab label.
        /// </summary>
        public string DisplayLabel { get; }

        /// <summary>
        /// Gets the settings control displayed when this tab is selected.
        /// </summary>
        public Control SettingsPage { get; }

        /// <summary>
        /// Gets an optional help file name.
        /// </summary>
        public string? HelpFileName { get; }
    }
}
