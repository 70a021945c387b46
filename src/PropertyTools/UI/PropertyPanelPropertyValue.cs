/*
 * Immutable snapshot of one property as the panel shows it: its identity, type, state flags,
 * current text or boolean value, an optional fixed list, and optional linked lists keyed by
 * integer list id. Three lookup helpers turn a possibly null list id into that list's values,
 * items or list-only flag. Each falls back to an empty array or false when the id is null, the
 * dictionary is null, or the id is absent.
 */
using PropertyTools.Configuration;

namespace PropertyTools.UI;

/// <summary>
/// ExpressionVaries is the only parameter with a default, so callers may omit it and get false.
/// </summary>
internal sealed record PropertyPanelPropertyValue(
    int Id,
    string Name,
    string DisplayName,
    PropertyPanelPropertyType Type,
    bool IsCustom,
    bool IsReadOnly,
    bool IsMandatory,
    bool Exists,
    string TextValue,
    bool BoolValue,
    bool HasList,
    bool ListOnly,
    bool AllowBlank,
    IReadOnlyList<string> ListValues,
    IReadOnlyList<PropertyPanelListItemDefinition> ListItems,
    bool HasLinkedList,
    string? LinkedListPropertyName,
    int? LinkedListPropertyId,
    IReadOnlyList<PropertyPanelLinkedListMapping> LinkedListMappings,
    IReadOnlyDictionary<int, IReadOnlyList<string>> LinkedListValuesById,
    IReadOnlyDictionary<int, IReadOnlyList<PropertyPanelListItemDefinition>> LinkedListItemsById,
    IReadOnlyDictionary<int, bool> LinkedListOnlyById,
    string ExpressionText,
    string Tooltip,
    bool ExpressionVaries = false)
{
    internal IReadOnlyList<string> ListValuesById(int? listId)
    {
        return listId.HasValue &&
            LinkedListValuesById is not null &&
            LinkedListValuesById.TryGetValue(listId.Value, out var values)
            ? values
            : Array.Empty<string>();
    }

    internal IReadOnlyList<PropertyPanelListItemDefinition> ListItemsById(int? listId)
    {
        return listId.HasValue &&
            LinkedListItemsById is not null &&
            LinkedListItemsById.TryGetValue(listId.Value, out var items)
            ? items
            : Array.Empty<PropertyPanelListItemDefinition>();
    }

    /// <summary>
    /// A stored false and a missing entry both give false, so ListOnlyById(null) and an unknown id
    /// behave the same.
    /// </summary>
    internal bool ListOnlyById(int? listId)
    {
        return listId.HasValue &&
            LinkedListOnlyById is not null &&
            LinkedListOnlyById.TryGetValue(listId.Value, out var value) &&
            value;
    }
}
