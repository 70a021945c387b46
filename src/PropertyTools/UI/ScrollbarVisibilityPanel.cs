using System.Runtime.InteropServices;

namespace PropertyTools.UI;

/// <summary>
/// Auto-scrolling panel whose vertical scrollbar can be hidden. With HideScrollbar set the content
/// still scrolls (mouse wheel, focus changes); only the bar is not shown.
/// </summary>
internal class ScrollbarVisibilityPanel : Panel
{
    private const int WM_NCCALCSIZE = 0x0083;
    private const int SB_VERT = 1;

    /// <summary>Hidden by default, as the panel control's own HideScrollbar is.</summary>
    private bool m_hideScrollbar = true;

    [DllImport("user32.dll")]
    private static extern bool ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);

    public bool HideScrollbar
    {
        get => m_hideScrollbar;
        set
        {
            if (m_hideScrollbar == value)
            {
                return;
            }

            m_hideScrollbar = value;
            if (IsHandleCreated)
            {
                // Showing the bar again is left to the next layout, which re-adds it whenever the
                // content is taller than the panel.
                if (value)
                {
                    ShowScrollBar(Handle, SB_VERT, false);
                }
            }
        }
    }

    protected override void WndProc(ref Message m)
    {
        // The scroll range is recomputed on every layout, which shows the bar again; hiding it
        // while the non-client area is calculated keeps it hidden without losing the range.
        if (m_hideScrollbar && m.Msg == WM_NCCALCSIZE)
        {
            ShowScrollBar(Handle, SB_VERT, false);
        }

        base.WndProc(ref m);
    }
}
