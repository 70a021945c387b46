namespace PropertyTools.UI;

internal class ThemedSegmentedToggle : Control
{
    public string[] Segments { get; set; }
    public int SelectedIndex { get; set; }
    public Color TrackBackground { get; set; }
    public Color TrackBorder { get; set; }
    public Color ActiveBackground { get; set; }
    public Color ActiveForeground { get; set; }
    public Color InactiveForeground { get; set; }
    public Color HoverBackground { get; set; }
    public event EventHandler SelectedScopeChanged;
    public void SetSelectedIndex(int index, bool raise) { }
}
