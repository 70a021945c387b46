namespace PropertyTools.UI;

/// <summary>
/// A property group offered for the Hover and Thickness tooltips; a null GroupId stands for the
/// default properties.
/// </summary>
internal sealed record TooltipGroupOption(int? GroupId, string GroupName, string DisplayText)
{
    public override string ToString() => DisplayText;
}
