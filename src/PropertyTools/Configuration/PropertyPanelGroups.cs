/*
 * Defines mutable settings objects for property panel groups and for value-to-list mappings. Each
 * object has a Clone method that copies it, so an edited copy can be changed without touching the
 * original.
 */
using System.Collections.Generic;

namespace PropertyTools.Configuration;

internal sealed class PropertyPanelGroupDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The ids are stored as plain integers; nothing in this class checks that they exist or that
    /// they are unique.
    /// </summary>
    public List<int> PropertyIds { get; set; } = [];
    public int SortOrder { get; set; }
    public bool CollapsedByDefault { get; set; }

    public PropertyPanelGroupDefinition Clone()
    {
        return new PropertyPanelGroupDefinition
        {
            Id = Id,
            Name = Name,
            SortOrder = SortOrder,
            PropertyIds = [.. PropertyIds],
            CollapsedByDefault = CollapsedByDefault
        };
    }
}

internal sealed class PropertyPanelLinkedListMapping
{
    public string Value { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a mapping can exist for a value without pointing at any list.
    /// </summary>
    public int? ListId { get; set; }

    public PropertyPanelLinkedListMapping Clone()
    {
        return new PropertyPanelLinkedListMapping
        {
            Value = Value,
            ListId = ListId
        };
    }
}
