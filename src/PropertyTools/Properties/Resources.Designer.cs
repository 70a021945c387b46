namespace PropertyTools.Properties {
    using System.Globalization;
    using System.Resources;

    internal static class Resources {

        internal static string ConfigurationDialog_ColourHelpText {
            get {
                return s_resourceManager.GetString("ConfigurationDialog_ColourHelpText", CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }

        internal static string ConfigurationDialog_ListsHelpText {
            get {
                return s_resourceManager.GetString("ConfigurationDialog_ListsHelpText", CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }

        internal static string ConfigurationDialog_PropertiesHelpText {
            get {
                return s_resourceManager.GetString("ConfigurationDialog_PropertiesHelpText", CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }

        internal static string ConfigurationDialog_FreewareThemeInfoText {
            get {
                return s_resourceManager.GetString("ConfigurationDialog_FreewareThemeInfoText", CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }

        internal static string ConfigurationDialog_DonationThemeInfoText {
            get {
                return s_resourceManager.GetString("ConfigurationDialog_DonationThemeInfoText", CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }

        internal static string ConfigurationDialog_LicensedThemeInfoText {
            get {
                return s_resourceManager.GetString("ConfigurationDialog_LicensedThemeInfoText", CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }

        internal static string ConfigurationDialog_ExpiredPremiumThemeInfoText {
            get {
                return s_resourceManager.GetString("ConfigurationDialog_ExpiredPremiumThemeInfoText", CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }

        internal static string DocCategoryControl_GroupsHelpText {
            get {
                return s_resourceManager.GetString("DocCategoryControl_GroupsHelpText", CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }

        internal static string DocCategoryControl_CategoriesHelpText {
            get {
                return s_resourceManager.GetString("DocCategoryControl_CategoriesHelpText", CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }

        internal static string DonationButton_DisplayName {
            get {
                return s_resourceManager.GetString("DonationButton_DisplayName", CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }

        internal static string DonationButton_Description {
            get {
                return s_resourceManager.GetString("DonationButton_Description", CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }

        internal static string DonationButton_Tooltip {
            get {
                return s_resourceManager.GetString("DonationButton_Tooltip", CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }

        internal static string DonationDialog_Title {
            get {
                return s_resourceManager.GetString("DonationDialog_Title", CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }

        private static readonly ResourceManager s_resourceManager = new ResourceManager("PropertyTools.Properties.Resources", typeof(Resources).Assembly);
    }
}
