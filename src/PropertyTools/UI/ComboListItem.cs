namespace PropertyTools.UI;

/// <summary>
/// One entry of a property's value combo: a value, or a category heading that expands its
/// nested values (CategoryId is the list item's id for a category, else null).
/// </summary>
internal sealed class ComboListItem
{
    public ComboListItem(string displayText, string value, bool isCategory, int? categoryId)
    {
        DisplayText = displayText;
        Value = value;
        IsCategory = isCategory;
        CategoryId = categoryId;
    }

    public string DisplayText { get; }

    public string Value { get; }

    public bool IsCategory { get; }

    public int? CategoryId { get; }

    public override string ToString() => DisplayText;
}
