/*
 * Maps standard Inventor property names to the property set that holds each one, and offers
 * trimmed, case-insensitive lookups over that table. It also builds the default list of text
 * properties shown in the property panel. Contains and TryGet share the same normalizing step, so
 * a null or whitespace name is never found.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PropertyTools.Configuration;

internal sealed record InventorStandardPropertyDefinition(
    string Name,
    string PropertySetName);

/// <summary>
/// Default property metadata for the Flow property panel.
/// Stores property names and Inventor property set names so the UI can later match
/// or materialize the matching Inventor properties in the active document.
/// </summary>
internal static class InventorStandardPropertyCatalog
{
    private const string DesignTrackingPropertySetName = "Design Tracking Properties";
    private const string SummaryInformationPropertySetName = "Summary Information";
    private const string DocumentSummaryInformationPropertySetName = "Document Summary Information";

    /// <summary>
    /// Keys match each definition's Name, and the comparer makes lookups ignore letter case, so
    /// "part number" finds "Part Number".
    /// </summary>
    private static readonly Dictionary<string, InventorStandardPropertyDefinition> s_properties =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Author"] = new("Author", SummaryInformationPropertySetName),
            ["Category"] = new("Category", DocumentSummaryInformationPropertySetName),
            ["Comments"] = new("Comments", SummaryInformationPropertySetName),
            ["Company"] = new("Company", DocumentSummaryInformationPropertySetName),
            ["Keywords"] = new("Keywords", SummaryInformationPropertySetName),
            ["Manager"] = new("Manager", DocumentSummaryInformationPropertySetName),
            ["Subject"] = new("Subject", SummaryInformationPropertySetName),
            ["Title"] = new("Title", SummaryInformationPropertySetName),
            ["Revision Number"] = new("Revision Number", SummaryInformationPropertySetName),
            ["Catalog Web Link"] = new("Catalog Web Link", DesignTrackingPropertySetName),
            ["Cost Center"] = new("Cost Center", DesignTrackingPropertySetName),
            ["Description"] = new("Description", DesignTrackingPropertySetName),
            ["Designer"] = new("Designer", DesignTrackingPropertySetName),
            ["Engineer"] = new("Engineer", DesignTrackingPropertySetName),
            ["Material"] = new("Material", DesignTrackingPropertySetName),
            ["Part Number"] = new("Part Number", DesignTrackingPropertySetName),
            ["Project"] = new("Project", DesignTrackingPropertySetName),
            ["Specification"] = new("Specification", DesignTrackingPropertySetName),
            ["Standard"] = new("Standard", DesignTrackingPropertySetName),
            ["Stock Number"] = new("Stock Number", DesignTrackingPropertySetName),
            ["Vendor"] = new("Vendor", DesignTrackingPropertySetName)
        };

    /// <summary>
    /// Each call builds a new list. Ids start at 1 while SortOrder starts at 0, so "Part Number" at
    /// index 5 gets Id 6 and SortOrder 5.
    /// </summary>
    internal static IReadOnlyList<PropertyPanelPropertyDefinition> CreateDefaultPropertyDefinitions()
    {
        string[] propertyNames =
        [
            "Description",
            "Subject",
            "Title",
            "Author",
            "Comments",
            "Part Number"
        ];

        var definitions = new List<PropertyPanelPropertyDefinition>(propertyNames.Length);
        for (int i = 0; i < propertyNames.Length; i++)
        {
            definitions.Add(new PropertyPanelPropertyDefinition
            {
                Id = i + 1,
                Name = propertyNames[i],
                DisplayName = propertyNames[i],
                IsCustom = false,
                IsReadOnly = false,
                Type = PropertyPanelPropertyType.Text,
                SortOrder = i
            });
        }

        return definitions;
    }

    /// <summary>
    /// Sorted once, when the type is first used, in case-insensitive order, and not affected by
    /// later changes to the dictionary.
    /// </summary>
    internal static IReadOnlyList<string> PropertyNames { get; } =
        [.. s_properties.Keys.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)];

    internal static bool Contains(string? propertyName)
    {
        return TryNormalizePropertyName(propertyName, out string normalizedName)
            && s_properties.ContainsKey(normalizedName);
    }

    /// <summary>
    /// On a false result, definition is always null, both for a blank name and for an unknown one.
    /// </summary>
    internal static bool TryGet(string? propertyName, out InventorStandardPropertyDefinition? definition)
    {
        definition = null;
        if (!TryNormalizePropertyName(propertyName, out string normalizedName))
            return false;

        return s_properties.TryGetValue(normalizedName, out definition);
    }

    /// <summary>
    /// Surrounding whitespace is removed, so " Title " matches "Title"; null becomes an empty
    /// string and reports false.
    /// </summary>
    private static bool TryNormalizePropertyName(string? propertyName, out string normalizedName)
    {
        normalizedName = propertyName?.Trim() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(normalizedName);
    }
}
