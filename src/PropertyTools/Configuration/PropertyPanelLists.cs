/*
 * Defines property panel value lists and their items, where an item is either a selectable value
 * or a category header that can be nested under a parent category. A list keeps a flat Values list
 * and a structured Items list. GetLeafValues chooses between them, and NextItemId derives a fresh
 * item id from Items. Clone copies both lists and every item.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PropertyTools.Configuration;

internal sealed class PropertyPanelListDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool ListOnly { get; set; }
    public bool AllowBlank { get; set; }
    public List<string> Values { get; set; } = new List<string>();
    public List<PropertyPanelListItemDefinition> Items { get; set; } = new List<PropertyPanelListItemDefinition>();
    public int SortOrder { get; set; }

    /// <summary>
    /// One more than the largest item id, and never less than 1. For item ids 3 and 7 it gives 8;
    /// for no items, or for only negative ids, it gives 1.
    /// </summary>
    public int NextItemId
    {
        get
        {
            int maxItemId = 0;
            foreach (var item in Items)
            {
                maxItemId = Math.Max(maxItemId, item.Id + 1);
            }
            return Math.Max(maxItemId, 1);
        }
    }

    public IReadOnlyList<string> GetLeafValues()
    {
        // With no items, the Values list itself is returned, not a copy.
        if (Items.Count == 0)
            return Values;

        // Once any items exist, Values is ignored; category entries are skipped, order is kept,
        // and a null Value becomes an empty string.
        var values = new List<string>();
        foreach (var item in Items)
        {
            if (!item.IsCategory)
                values.Add(item.Value ?? string.Empty);
        }
        return values;
    }

    public PropertyPanelListDefinition Clone()
    {
        return new PropertyPanelListDefinition
        {
            Id = Id,
            Name = Name,
            ListOnly = ListOnly,
            AllowBlank = AllowBlank,
            SortOrder = SortOrder,
            Values = [.. Values],
            Items = Items.Select(item => item.Clone()).ToList()
        };
    }
}

internal sealed class PropertyPanelListItemDefinition
{
    public int Id { get; set; }
    public string Value { get; set; } = string.Empty;
    public bool IsCategory { get; set; }
    /// <summary>
    /// Null for a top-level item; otherwise it holds the Id of another item in the same list.
    /// </summary>
    public int? ParentCategoryId { get; set; }

    public PropertyPanelListItemDefinition Clone()
    {
        return new PropertyPanelListItemDefinition
        {
            Id = Id,
            Value = Value,
            IsCategory = IsCategory,
            ParentCategoryId = ParentCategoryId
        };
    }
}
