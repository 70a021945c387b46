namespace ILogicModule
{
    /// <summary>
    /// One configured rule button. Relative RulePath and IconPath values are resolved against the
    /// configuration file's folder. A field missing from the file takes the default below, the same
    /// default the settings page gives a new rule.
    /// </summary>
    public sealed class ILogicRuleEntry
    {
        /// <summary>
        /// Stable id of the rule; the button's internal name is "iLogic:" + RuleId.
        /// </summary>
        public string RuleId { get; set; } = string.Empty;

        /// <summary>
        /// The iLogic rule file (*.iLogicVb) the button runs.
        /// </summary>
        public string RulePath { get; set; } = string.Empty;

        public string ButtonLabel { get; set; } = string.Empty;

        /// <summary>
        /// Blank gives the default tooltip.
        /// </summary>
        public string ButtonTooltip { get; set; } = string.Empty;

        /// <summary>
        /// Optional PNG icon.
        /// </summary>
        public string IconPath { get; set; } = string.Empty;

        public bool EnableForPart { get; set; } = true;

        public bool EnableForSheetMetal { get; set; } = true;

        public bool EnableForAssembly { get; set; } = true;

        public bool EnableForDrawing { get; set; } = true;

        public bool UseLargeIcon { get; set; } = true;

        public bool ThemedIcon { get; set; } = true;

        /// <summary>
        /// Also places the button in the iLogic panel of the host's environment tabs.
        /// </summary>
        public bool PlaceInRibbon { get; set; }

        /// <summary>
        /// Id of the document category the button is limited to; 0 means no id (all categories,
        /// unless CategoryFilter names one).
        /// </summary>
        public int CategoryFilterId { get; set; }

        /// <summary>
        /// Name of the document category the button is limited to; used when CategoryFilterId is 0
        /// or no longer exists. Blank means all categories.
        /// </summary>
        public string CategoryFilter { get; set; } = string.Empty;
    }
}
