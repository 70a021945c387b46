namespace PropertyTools.UI;

/// <summary>
/// Flat check box without text for the property panel. The box is drawn with the FlatAppearance
/// colours the panel's theme sets (border, checked background, hover background) and a tick that
/// contrasts with the box, so it follows light and dark themes alike.
/// </summary>
internal class ThemedCheckBox : CheckBox
{
    private const int BoxSize = 13;

    private bool m_isHovered;

    public ThemedCheckBox()
    {
        FlatStyle = FlatStyle.Flat;
        AutoSize = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnMouseEnter(EventArgs eventargs)
    {
        m_isHovered = true;
        Invalidate();
        base.OnMouseEnter(eventargs);
    }

    protected override void OnMouseLeave(EventArgs eventargs)
    {
        m_isHovered = false;
        Invalidate();
        base.OnMouseLeave(eventargs);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }

    public override Size GetPreferredSize(Size proposedSize) => new Size(BoxSize + 2, BoxSize + 2);

    protected override void OnPaint(PaintEventArgs pevent)
    {
        Graphics g = pevent.Graphics;
        Color parentBack = BackColor.A == 255 ? BackColor : (Parent?.BackColor ?? SystemColors.Control);
        using (var backBrush = new SolidBrush(parentBack))
        {
            g.FillRectangle(backBrush, ClientRectangle);
        }

        var box = new Rectangle(1, (Height - BoxSize) / 2, BoxSize - 1, BoxSize - 1);
        Color boxBack = Checked ? FlatAppearance.CheckedBackColor : SystemColors.Window;
        if (m_isHovered && Enabled && !FlatAppearance.MouseOverBackColor.IsEmpty)
        {
            boxBack = FlatAppearance.MouseOverBackColor;
        }
        if (boxBack.IsEmpty)
        {
            boxBack = SystemColors.Window;
        }

        using (var boxBrush = new SolidBrush(Enabled ? boxBack : SystemColors.Control))
        {
            g.FillRectangle(boxBrush, box);
        }

        Color border = FlatAppearance.BorderColor.IsEmpty ? SystemColors.ControlDark : FlatAppearance.BorderColor;
        using (var borderPen = new Pen(border))
        {
            g.DrawRectangle(borderPen, box);
        }

        if (Checked)
        {
            // The tick contrasts with the box: the box is light when checked (White from the
            // theme), so the tick uses a dark colour unless the box itself is dark.
            Color tickColor = boxBack.GetBrightness() > 0.5f ? Color.FromArgb(32, 32, 32) : Color.White;
            if (!Enabled)
            {
                tickColor = SystemColors.GrayText;
            }

            using var tickPen = new Pen(tickColor, 2f);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawLines(tickPen, new[]
            {
                new PointF(box.Left + 2.5f, box.Top + BoxSize / 2f),
                new PointF(box.Left + BoxSize / 2f - 1f, box.Bottom - 3f),
                new PointF(box.Right - 2.5f, box.Top + 3f)
            });
        }

        if (Focused && ShowFocusCues)
        {
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(box, 1, 1));
        }
    }
}
