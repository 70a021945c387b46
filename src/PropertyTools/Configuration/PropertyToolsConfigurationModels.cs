/*
 * Holds the parsed configuration for the property tools as two plain data models.
 * PropertyPanelPropertyDefinition describes one property panel entry, including its list link,
 * linked-list mappings and a hide condition, and can produce an independent copy of itself.
 * PropertyToolsConfigurationData gathers colours, file paths, the loaded XML document, the
 * definition collections and display options into one settings object. Neither class validates its
 * values; every default comes from a property initialiser, so a fresh instance is usable without
 * any load step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Linq;

namespace PropertyTools.Configuration
{
    /// <summary>
    /// One entry of the property panel; every member is a settable property, so instances are
    /// mutable and callers should use Clone when they need a separate working copy.
    /// </summary>
    internal sealed class PropertyPanelPropertyDefinition
    {
        public int Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public bool IsCustom { get; set; }

        public bool IsReadOnly { get; set; }

        public bool IsMandatory { get; set; }

        public PropertyPanelPropertyType Type { get; set; }

        public int? ListId { get; set; }

        public bool UseLinkedLists { get; set; }

        public string LinkedListPropertyName { get; set; } = string.Empty;

        public int? LinkedListPropertyId { get; set; }

        /// <summary>
        /// Starts as an empty list rather than null, because CloneLinkedListMappings reads its
        /// Count and enumerates it, and assigning null here would make Clone throw.
        /// </summary>
        public List<PropertyPanelLinkedListMapping> LinkedListMappings { get; set; } = new List<PropertyPanelLinkedListMapping>();

        public int SortOrder { get; set; }

        public int? HideIfPropertyId { get; set; }

        public string HideIfPropertyName { get; set; } = string.Empty;

        public string HideIfOperator { get; set; } = "Is";

        public string HideIfValue { get; set; } = string.Empty;

        public string HideIfSourceType { get; set; } = "Property";

        public string Tooltip { get; set; } = string.Empty;

        /// <summary>
        /// Copies each member; value types, nullable ints and immutable strings can be shared
        /// directly, while the mappings list is rebuilt so adding or removing mappings on the copy
        /// leaves the original's list untouched.
        /// </summary>
        public PropertyPanelPropertyDefinition Clone()
        {
            return new PropertyPanelPropertyDefinition
            {
                Id = Id,
                Name = Name,
                DisplayName = DisplayName,
                IsCustom = IsCustom,
                IsReadOnly = IsReadOnly,
                IsMandatory = IsMandatory,
                Type = Type,
                ListId = ListId,
                UseLinkedLists = UseLinkedLists,
                LinkedListPropertyId = LinkedListPropertyId,
                LinkedListPropertyName = LinkedListPropertyName,
                LinkedListMappings = CloneLinkedListMappings(),
                SortOrder = SortOrder,
                HideIfPropertyId = HideIfPropertyId,
                HideIfPropertyName = HideIfPropertyName,
                HideIfOperator = HideIfOperator,
                HideIfValue = HideIfValue,
                HideIfSourceType = HideIfSourceType,
                Tooltip = Tooltip
            };
        }

        private List<PropertyPanelLinkedListMapping> CloneLinkedListMappings()
        {
            // Pre-sizes the new list to the source count, so a source with 3 mappings yields a
            // list of capacity 3; an empty source gives an empty list.
            var clone = new List<PropertyPanelLinkedListMapping>(LinkedListMappings.Count);
            foreach (var mapping in LinkedListMappings)
            {
                // Each element goes through its own Clone instead of reusing the same reference in
                // the new list.
                clone.Add(mapping.Clone());
            }
            return clone;
        }
    }

    internal sealed class PropertyToolsConfigurationData
    {
        public Color? AssemblyColor { get; set; }

        public Color? DrawingColor { get; set; }

        public Color? OtherColor { get; set; }

        public Color? PartColor { get; set; }

        public string? AboutDialogLogoPath { get; set; }

        public bool LoggingEnabled { get; set; }

        public string? ConfigurationFilePath { get; set; }

        public string? ConfigurationFolderPath { get; set; }

        /// <summary>
        /// Unlike the neighbouring path properties, this loaded document is visible only inside the
        /// assembly.
        /// </summary>
        internal XDocument? ConfigurationDocument { get; set; }

        public string? GlobalConfigurationFilePath { get; set; }

        /// <summary>
        /// The collection properties default to empty arrays, so code enumerating them needs no
        /// null check unless null is assigned explicitly.
        /// </summary>
        public IReadOnlyList<PropertyPanelPropertyDefinition> PropertyDefinitions { get; set; } = Array.Empty<PropertyPanelPropertyDefinition>();

        public IReadOnlyList<PropertyPanelListDefinition> ListDefinitions { get; set; } = Array.Empty<PropertyPanelListDefinition>();

        public IReadOnlyList<DocumentCategoryDefinition> DocumentCategories { get; set; } = Array.Empty<DocumentCategoryDefinition>();

        public IReadOnlyList<PropertyPanelGroupDefinition> PropertyPanelGroups { get; set; } = Array.Empty<PropertyPanelGroupDefinition>();

        public string? PropertyPanelTitle { get; set; }

        public string? RibbonTabName { get; set; }

        public bool ShowDebugPropertyPanelGroups { get; set; } = false;

        public IReadOnlyCollection<string> DisabledModuleIds { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Left at the enum's default value, whereas the multi-select setting below starts at
        /// RelaxWithDialog, so the two cases can differ out of the box.
        /// </summary>
        public MandatoryRelaxMode RelaxMandatoryOnSingleComponent { get; set; }

        public MandatoryRelaxMode RelaxMandatoryOnMultiSelect { get; set; } = MandatoryRelaxMode.RelaxWithDialog;

        public bool AllowEditingReadOnlyFiles { get; set; } = true;

        public bool ShowDocumentCategory { get; set; } = false;

        public bool HoverShowThumbnail { get; set; } = true;

        public int HoverTooltipOpacityPercent { get; set; } = 85;

        public int ThicknessTooltipOpacityPercent { get; set; } = 85;

        public bool ThicknessShowRay { get; set; } = false;

        /// <summary>
        /// Defaults to 0 along with ThicknessShowRay defaulting to false.
        /// </summary>
        public int ThicknessRayLengthMm { get; set; }

        public bool ThicknessShowThumbnail { get; set; } = false;

        public string HoverPropertyGroup { get; set; } = "Default properties";

        public string ThicknessPropertyGroup { get; set; } = "Default properties";

        public MassDisplayUnitOption MassUnit { get; set; }

        public MassDisplayPrecisionOption MassPrecision { get; set; }

        /// <summary>
        /// Null by default, while the matching group name properties above default to "Default
        /// properties".
        /// </summary>
        public int? HoverPropertyGroupId { get; set; }

        public int? ThicknessPropertyGroupId { get; set; }
    }
}
