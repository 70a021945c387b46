/*
 * Catalogues the built-in pseudo-properties (physical mass, BOM structure, material selector) that
 * the property panel treats specially, and merges them into user-configured property lists. Name
 * lookups trim the input and ignore case, and id lookups check the three catalog ids. The two list
 * builders drop or rewrite configured entries that collide with a special name or id, then append
 * any special property still missing, so each result contains every catalog entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PropertyTools.Configuration
{
/// <summary>
/// Fixed description of one special property; Name matches its dictionary key exactly.
/// </summary>
internal sealed record SpecialPropertyDefinition(
    int Id,
    string Name,
    string DisplayName,
    PropertyPanelPropertyType Type,
    bool IsReadOnly,
    string DefaultTooltip);

internal static class SpecialPropertyCatalog
{
    internal const int ReservedPropertyIdStart = 1000;
    internal const int MassPropertyId = 1000;
    internal const int BomStructurePropertyId = 1001;
    internal const int MaterialSelectorPropertyId = 1002;
    /// <summary>
    /// The five BOM structure names, in a fixed order.
    /// </summary>
    internal static readonly string[] BomStructureValues =
    {
        "Normal",
        "Inseparable",
        "Purchased",
        "Phantom",
        "Reference"
    };
    /// <summary>
    /// Keys are compared ignoring case, so a configured name that differs only in case still
    /// matches.
    /// </summary>
    private static readonly Dictionary<string, SpecialPropertyDefinition> s_properties =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["¤ Physical Mass"] = new(
                MassPropertyId,
                "¤ Physical Mass",
                "Physical Mass",
                PropertyPanelPropertyType.Text,
                true,
                "Mass calculated by Inventor. Click the update button to refresh physical properties"),
            ["¤ BOM Structure"] = new(
                BomStructurePropertyId,
                "¤ BOM Structure",
                "BOM Structure",
                PropertyPanelPropertyType.Text,
                false,
                "Select default BOM Structure for the component"),
            ["¤ Material Selector"] = new(
                MaterialSelectorPropertyId,
                "¤ Material Selector",
                "Material",
                PropertyPanelPropertyType.Text,
                false,
                "Set material on part")
        };

    internal static IReadOnlyList<string> PropertyNames { get; } =
        s_properties.Keys.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();

    internal static bool Contains(string? propertyName)
    {
        return TryNormalizePropertyName(propertyName, out var normalizedName)
            && s_properties.ContainsKey(normalizedName!);
    }

    /// <summary>
    /// Linear scan of the catalog ids: returns true for 1000, 1001 and 1002, and false for any
    /// other value such as 1003.
    /// </summary>
    internal static bool IsReservedId(int id)
    {
        foreach (var property in s_properties.Values)
        {
            if (property.Id == id)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Trims before the lookup, so ' ¤ material selector ' finds the material entry. Null or blank
    /// names return false with definition null.
    /// </summary>
    internal static bool TryGet(string? propertyName, out SpecialPropertyDefinition? definition)
    {
        definition = null;
        if (!TryNormalizePropertyName(propertyName, out var normalizedName))
        {
            return false;
        }

        return s_properties.TryGetValue(normalizedName!, out definition);
    }

    /// <summary>
    /// Builds the list offered when picking properties for a group. Configured entries are dropped
    /// if they are null, reuse a catalog id or carry a special name. The rest are cloned and keyed
    /// by id, so a later entry with the same id replaces an earlier one. Fresh catalog definitions
    /// are then added at SortOrder int.MaxValue, and configured overrides are ignored.
    /// </summary>
    internal static IReadOnlyList<PropertyPanelPropertyDefinition> CreateGroupSelectablePropertyDefinitions(
        IReadOnlyList<PropertyPanelPropertyDefinition>? configuredProperties)
    {
        var resultsById = new Dictionary<int, PropertyPanelPropertyDefinition>();
        foreach (var configuredProperty in configuredProperties ?? Array.Empty<PropertyPanelPropertyDefinition>())
        {
            if (configuredProperty is null
                || IsReservedId(configuredProperty.Id)
                || Contains(configuredProperty.Name))
            {
                continue;
            }

            resultsById[configuredProperty.Id] = configuredProperty.Clone();
        }

        foreach (var specialProperty in s_properties.Values)
        {
            resultsById[specialProperty.Id] = new PropertyPanelPropertyDefinition
            {
                Id = specialProperty.Id,
                Name = specialProperty.Name,
                DisplayName = specialProperty.DisplayName,
                IsCustom = false,
                IsReadOnly = specialProperty.IsReadOnly,
                Type = specialProperty.Type,
                SortOrder = int.MaxValue,
                Tooltip = specialProperty.DefaultTooltip
            };
        }

        return resultsById.Values.ToArray();
    }

    /// <summary>
    /// Builds the panel's property list in configured order. An entry whose name or id is special
    /// is replaced by a fresh catalog definition that keeps its SortOrder and any non-blank
    /// DisplayName or Tooltip, trimmed; a name match wins over an id match. For example, an entry
    /// with id 1001, name 'Thickness', a blank display name and SortOrder 3 becomes BOM Structure
    /// at SortOrder 3, and mass and material are appended at int.MaxValue.
    /// </summary>
    internal static IReadOnlyList<PropertyPanelPropertyDefinition> CreatePropertyListDefinitions(
        IReadOnlyList<PropertyPanelPropertyDefinition>? configuredProperties)
    {
        var results = new List<PropertyPanelPropertyDefinition>();
        var presentIds = new HashSet<int>();

        foreach (var configuredProperty in configuredProperties ?? Array.Empty<PropertyPanelPropertyDefinition>())
        {
            if (configuredProperty is null)
            {
                continue;
            }

            if (TryGet(configuredProperty.Name, out var specialProperty)
                || IsReservedId(configuredProperty.Id))
            {
                var normalized = CreateSpecialPropertyDefinition(
                    specialProperty ?? s_properties.Values.First(property => property.Id == configuredProperty.Id));
                if (!string.IsNullOrWhiteSpace(configuredProperty.DisplayName))
                {
                    normalized.DisplayName = configuredProperty.DisplayName.Trim();
                }

                if (!string.IsNullOrWhiteSpace(configuredProperty.Tooltip))
                {
                    normalized.Tooltip = configuredProperty.Tooltip.Trim();
                }

                normalized.SortOrder = configuredProperty.SortOrder;
                results.Add(normalized);
                presentIds.Add(normalized.Id);
                continue;
            }

            results.Add(configuredProperty.Clone());
        }

        // presentIds only decides which catalog entries still need appending; duplicates among
        // configured entries are kept.
        foreach (var specialProperty in s_properties.Values)
        {
            if (presentIds.Contains(specialProperty.Id))
            {
                continue;
            }

            var normalized = CreateSpecialPropertyDefinition(specialProperty);
            normalized.SortOrder = int.MaxValue;
            results.Add(normalized);
        }

        return results;
    }

    /// <summary>
    /// Returns a new object on each call, so callers can change DisplayName, Tooltip or SortOrder
    /// without affecting the catalog.
    /// </summary>
    internal static PropertyPanelPropertyDefinition CreateSpecialPropertyDefinition(SpecialPropertyDefinition specialProperty)
    {
        ArgumentNullException.ThrowIfNull(specialProperty);
        return new PropertyPanelPropertyDefinition
        {
            Id = specialProperty.Id,
            Name = specialProperty.Name,
            DisplayName = specialProperty.DisplayName,
            IsCustom = false,
            IsReadOnly = specialProperty.IsReadOnly,
            Type = specialProperty.Type,
            SortOrder = int.MaxValue,
            Tooltip = specialProperty.DefaultTooltip
        };
    }

    private static bool TryNormalizePropertyName(string? propertyName, out string? normalizedName)
    {
        normalizedName = propertyName?.Trim();
        return !string.IsNullOrWhiteSpace(normalizedName);
    }
}
}
