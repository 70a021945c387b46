using System.Drawing.Drawing2D;

namespace PropertyTools.UI;

/// <summary>
/// Pill-shaped segmented switch (for example "Active" | "Selected"). One segment is selected at a
/// time; a click or the arrow keys select another and raise SelectedScopeChanged.
/// </summary>
internal class ThemedSegmentedToggle : Control
{
    private const int SegmentPaddingX = 10;
    private const int TrackInset = 2;

    private string[] m_segments = Array.Empty<string>();
    /// <summary>
    /// -1 means nothing is selected. The toggle starts that way even after Segments is set.
    /// </summary>
    private int m_selectedIndex = -1;
    private int m_hoverIndex = -1;
    private Color m_trackBackground = SystemColors.Control;
    private Color m_trackBorder = SystemColors.ControlDark;
    private Color m_activeBackground = SystemColors.Highlight;
    private Color m_activeForeground = SystemColors.HighlightText;
    private Color m_inactiveForeground = SystemColors.ControlText;
    private Color m_hoverBackground = SystemColors.ControlLight;

    public ThemedSegmentedToggle()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        // With no segments yet, the width comes out at the 20-pixel minimum.
        Size = GetPreferredSize(Size.Empty);
    }

    /// <summary>
    /// Raised when the selected segment changes, unless the change was made through
    /// SetSelectedIndex with raise set to false.
    /// </summary>
    public event EventHandler SelectedScopeChanged;

    public string[] Segments
    {
        get => m_segments;
        set
        {
            // Null is taken as empty. Clamping the selection here never raises
            // SelectedScopeChanged; with no segments left, the selection becomes -1.
            m_segments = value ?? Array.Empty<string>();
            if (m_selectedIndex >= m_segments.Length)
            {
                m_selectedIndex = m_segments.Length - 1;
            }
            Size = GetPreferredSize(Size.Empty);
            Invalidate();
        }
    }

    public int SelectedIndex
    {
        get => m_selectedIndex;
        set => SetSelectedIndex(value, true);
    }

    public Color TrackBackground { get => m_trackBackground; set { m_trackBackground = value; Invalidate(); } }

    public Color TrackBorder { get => m_trackBorder; set { m_trackBorder = value; Invalidate(); } }

    public Color ActiveBackground { get => m_activeBackground; set { m_activeBackground = value; Invalidate(); } }

    public Color ActiveForeground { get => m_activeForeground; set { m_activeForeground = value; Invalidate(); } }

    public Color InactiveForeground { get => m_inactiveForeground; set { m_inactiveForeground = value; Invalidate(); } }

    public Color HoverBackground { get => m_hoverBackground; set { m_hoverBackground = value; Invalidate(); } }

    /// <summary>
    /// Selects a segment. An index outside the segments is ignored, and selecting the current
    /// segment again does nothing.
    /// </summary>
    public void SetSelectedIndex(int index, bool raise)
    {
        // Because -1 is rejected, this method cannot clear the selection, and the arrow keys stop
        // at either end instead of wrapping.
        if (index < 0 || index >= m_segments.Length || index == m_selectedIndex)
        {
            return;
        }

        m_selectedIndex = index;
        Invalidate();
        if (raise)
        {
            SelectedScopeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// proposedSize is ignored. For example, text widths of 40 and 50 give width 4 + 60 + 70 = 134,
    /// and a text height of 15 gives height 15 + 6 + 4 = 25.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        int width = TrackInset * 2;
        int textHeight = TextRenderer.MeasureText("Ag", Font).Height;
        foreach (string segment in m_segments)
        {
            width += TextRenderer.MeasureText(segment ?? string.Empty, Font).Width + SegmentPaddingX * 2;
        }

        return new Size(Math.Max(width, 20), textHeight + 6 + TrackInset * 2);
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // Resizes to fit the new font, replacing any size set earlier.
        Size = GetPreferredSize(Size.Empty);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int index = HitTest(e.Location);
        if (index != m_hoverIndex)
        {
            m_hoverIndex = index;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (m_hoverIndex != -1)
        {
            m_hoverIndex = -1;
            Invalidate();
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // Focus is taken so that the arrow keys work after a click and the focus cue can be drawn.
        Focus();
        int index = HitTest(e.Location);
        if (index >= 0)
        {
            SetSelectedIndex(index, true);
        }
    }

    protected override bool IsInputKey(Keys keyData)
    {
        Keys key = keyData & Keys.KeyCode;
        // Without this, Left and Right would go to dialog navigation and never reach OnKeyDown.
        return key == Keys.Left || key == Keys.Right || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Left)
        {
            // With no selection, Left asks for -2, which is ignored, while Right asks for 0 and
            // selects the first segment.
            SetSelectedIndex(m_selectedIndex - 1, true);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Right)
        {
            SetSelectedIndex(m_selectedIndex + 1, true);
            e.Handled = true;
        }
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var background = new SolidBrush(BackColor))
        {
            g.FillRectangle(background, ClientRectangle);
        }

        // One pixel is taken off each size so the border pen stays inside the client area.
        Rectangle track = new Rectangle(0, 0, Width - 1, Height - 1);
        using (GraphicsPath trackPath = CreatePillPath(track))
        using (var trackBrush = new SolidBrush(m_trackBackground))
        using (var trackPen = new Pen(m_trackBorder))
        {
            g.FillPath(trackBrush, trackPath);
            g.DrawPath(trackPen, trackPath);
        }

        for (int i = 0; i < m_segments.Length; i++)
        {
            Rectangle segment = GetSegmentBounds(i);
            bool selected = i == m_selectedIndex;
            if (selected || i == m_hoverIndex)
            {
                using GraphicsPath segmentPath = CreatePillPath(segment);
                using var segmentBrush = new SolidBrush(selected ? m_activeBackground : m_hoverBackground);
                g.FillPath(segmentBrush, segmentPath);
            }

            Color textColor = selected ? m_activeForeground : m_inactiveForeground;
            if (!Enabled)
            {
                // A disabled toggle greys all text, the selected segment included.
                textColor = SystemColors.GrayText;
            }

            TextRenderer.DrawText(g, m_segments[i] ?? string.Empty, Font, segment, textColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }

        if (Focused && ShowFocusCues && m_selectedIndex >= 0)
        {
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(GetSegmentBounds(m_selectedIndex), -2, -2));
        }
    }

    private int HitTest(Point location)
    {
        for (int i = 0; i < m_segments.Length; i++)
        {
            if (GetSegmentBounds(i).Contains(location))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Segments share the track width in proportion to their text widths, so the bounds follow
    /// the control's actual size rather than only its preferred size.
    /// </summary>
    private Rectangle GetSegmentBounds(int index)
    {
        int innerWidth = Math.Max(0, Width - TrackInset * 2);
        int innerHeight = Math.Max(0, Height - TrackInset * 2);
        int[] widths = new int[m_segments.Length];
        int total = 0;
        for (int i = 0; i < m_segments.Length; i++)
        {
            widths[i] = TextRenderer.MeasureText(m_segments[i] ?? string.Empty, Font).Width + SegmentPaddingX * 2;
            total += widths[i];
        }

        int x = TrackInset;
        for (int i = 0; i < index; i++)
        {
            x += total > 0 ? widths[i] * innerWidth / total : 0;
        }

        // The last segment takes whatever is left, so rounding from integer division never leaves
        // a gap at the right edge.
        int width = index == m_segments.Length - 1
            ? TrackInset + innerWidth - x
            : (total > 0 ? widths[index] * innerWidth / total : 0);
        return new Rectangle(x, TrackInset, Math.Max(0, width), innerHeight);
    }

    private static GraphicsPath CreatePillPath(Rectangle bounds)
    {
        var path = new GraphicsPath();
        // The diameter is capped by both sides, so a segment narrower than it is tall still forms
        // a closed shape.
        int diameter = Math.Max(1, Math.Min(bounds.Height, bounds.Width));
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            path.AddRectangle(bounds);
            return path;
        }

        // A left half-circle from 90 to 270 degrees and a right one from 270 to 90; CloseFigure
        // joins them with the straight top and bottom edges.
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 90, 180);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 180);
        path.CloseFigure();
        return path;
    }
}
