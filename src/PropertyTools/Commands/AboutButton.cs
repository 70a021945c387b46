/*
 * Defines the ribbon command that opens the about dialog. The constructor registers the command
 * with its names, descriptions and help link through the base class, then themes its icons.
 * RefreshAppearance can be called again later to recolour them, and OnExecute shows the dialog
 * modally.
 */
using Inventor;
using PropertyTools.UI;
using PropertyTools.Utilities;

namespace PropertyTools.Commands;

internal sealed class AboutButton : CommandButton
{
    public AboutButton(string clientId)
        : base("About",
            "PropertyTools:PropertyTools:AboutCmd",
            CommandTypesEnum.kQueryOnlyCmdType,
            clientId,
            "Displays the installed add-in version and licence details, offers to check for updates, and provides links to the Flow website, documentation, and support.",
            "Shows information about Flow, including version and licence status.",
            ButtonDisplayEnum.kDisplayTextInLearningMode,
            helpUrl: "https://flow.dorvivel.org/manual/about")
    {
        RefreshAppearance();
    }

    /// <summary>
    /// Recolours About.png to the ribbon icon colour at 16 and 32 pixels. If the resource fails to
    /// load or no button definition exists yet, the icons stay as they were.
    /// </summary>
    internal void RefreshAppearance()
    {
        var iconColor = ThemeHelper.GetRibbonIconColor(InventorApplication);
        using var source = ThemeImageHelper.LoadResourceBitmap("About.png");
        if (source is null || ButtonDefinition is null)
            return;

        using var standardIcon = ThemeImageHelper.CreateThemedBitmap(source, 16, iconColor, forceOpaque: false);
        using var largeIcon = ThemeImageHelper.CreateThemedBitmap(source, 32, iconColor, forceOpaque: false);
        ButtonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(standardIcon);
        ButtonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(largeIcon);
    }

    protected override void OnExecute(NameValueMap context)
    {
        using var dialog = new AboutDialog();
        dialog.ShowDialog();
    }
}
