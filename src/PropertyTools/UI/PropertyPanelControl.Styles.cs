namespace PropertyTools.UI;

internal sealed partial class PropertyPanelControl : UserControl
{
    /// <summary>
    /// A list value that is not among the allowed list entries: light red background, dark red
    /// italic text, the same in light and dark themes so it always stands out.
    /// </summary>
    private static readonly Color s_notInListBackColor = Color.FromArgb(255, 228, 225);
    private static readonly Color s_notInListForeColor = Color.FromArgb(170, 20, 20);
    private static readonly Font s_notInListFont = new Font("Segoe UI", 8.5f, FontStyle.Italic);

    /// <summary>
    /// Grey for the "*varies*" placeholder of a multi-selection; readable on light and dark
    /// editor backgrounds.
    /// </summary>
    private static readonly Color s_variesForeColor = Color.FromArgb(128, 128, 128);

    /// <summary>
    /// Same green as ExpressionPickerDialog's active Auto Size button.
    /// </summary>
    private static readonly Color s_autoSizeActiveIndicatorColor = Color.FromArgb(0x3C, 0xAA, 0x50);

    /// <summary>
    /// Items of the debug rows (ShowDebugGroups): a list-only combo and a free-text combo.
    /// </summary>
    private static readonly string[] s_testListOptions = { "Option A", "Option B", "Option C" };
    private static readonly string[] s_testComboOptions = { "Value 1", "Value 2", "Value 3" };
}
