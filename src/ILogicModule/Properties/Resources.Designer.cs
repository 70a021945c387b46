namespace ILogicModule.Properties {
    using System.Reflection;
    
    internal static class Resources {
        
        private static readonly global::System.Resources.ResourceManager s_resourceManager = new global::System.Resources.ResourceManager("ILogicModule.Properties.Resources", typeof(Resources).Assembly);

        internal static string ILogicSettingsPage_HelpText {
            get {
                return s_resourceManager.GetString("ILogicSettingsPage_HelpText", global::System.Globalization.CultureInfo.CurrentUICulture) ?? string.Empty;
            }
        }
    }
}
