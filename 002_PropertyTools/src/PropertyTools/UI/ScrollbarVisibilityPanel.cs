namespace PropertyTools.UI;

internal class ScrollbarVisibilityPanel : Panel
{
    public bool HideScrollbar { get; set; }
}
