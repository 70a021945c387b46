/*
 * Holds one process-wide clipboard of property values, plus the name and category of the file they
 * came from. Set replaces all three at once, turning nulls into empties; Clear resets them; and
 * HasContent is true only while the list is non-empty.
 */
using System;
using System.Collections.Generic;
using PropertyTools.UI;

namespace PropertyTools.Utilities
{
    internal static class PropertyCopyPasteCache
    {
        internal static bool HasContent => Properties.Count > 0;

        /// <summary>
        /// Starts as an empty array and is never null, so HasContent can read Count directly.
        /// </summary>
        internal static IReadOnlyList<PropertyPanelPropertyValue> Properties { get; private set; } = Array.Empty<PropertyPanelPropertyValue>();

        internal static string SourceFileName { get; private set; } = string.Empty;

        internal static string SourceCategory { get; private set; } = string.Empty;

        internal static void Set(IReadOnlyList<PropertyPanelPropertyValue> properties, string sourceFileName, string sourceCategory)
        {
            Properties = properties ?? Array.Empty<PropertyPanelPropertyValue>();
            SourceFileName = sourceFileName ?? string.Empty;
            SourceCategory = sourceCategory ?? string.Empty;
        }

        internal static void Clear()
        {
            Properties = Array.Empty<PropertyPanelPropertyValue>();
            SourceFileName = string.Empty;
            SourceCategory = string.Empty;
        }
    }
}
