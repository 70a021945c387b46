/*
 * Ribbon command that opens the donation dialog, the same one the configuration dialog can
 * request. Its display name, description and tooltip come from localised resources. The icon is
 * themed from coffee.png at 16 and 32 pixels, and theming is skipped if the image or the button
 * definition is missing.
 */
using Inventor;
using PropertyTools.Properties;
using PropertyTools.UI;
using PropertyTools.Utilities;

namespace PropertyTools.Commands;

internal sealed class DonationButton : CommandButton
{
    public DonationButton(string clientId)
        : base(Resources.DonationButton_DisplayName,
            "PropertyTools:PropertyTools:DonateCmd",
            CommandTypesEnum.kQueryOnlyCmdType,
            clientId,
            Resources.DonationButton_Description,
            Resources.DonationButton_Tooltip,
            ButtonDisplayEnum.kDisplayTextInLearningMode,
            helpUrl: "https://flow.dorvivel.org/manual/donation")
    {
        RefreshAppearance();
    }

    internal void RefreshAppearance()
    {
        var iconColor = ThemeHelper.GetRibbonIconColor(InventorApplication);
        using var source = ThemeImageHelper.LoadResourceBitmap("coffee.png");
        if (source is null || ButtonDefinition is null)
            return;

        using var standardIcon = ThemeImageHelper.CreateThemedBitmap(source, 16, iconColor, forceOpaque: false);
        using var largeIcon = ThemeImageHelper.CreateThemedBitmap(source, 32, iconColor, forceOpaque: false);
        ButtonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(standardIcon);
        ButtonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(largeIcon);
    }

    /// <summary>
    /// Uses the static dialog helper, so no dialog instance is created or disposed here.
    /// </summary>
    protected override void OnExecute(NameValueMap context)
    {
        AboutDialog.ShowDonationDialog();
    }
}
