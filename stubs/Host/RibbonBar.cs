// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's ribbon: it shows the
// ribbon model of the active environment (HostUserInterfaceManager.ActiveRibbon) - its tabs, their panels, and the
// buttons and split buttons in them with their icons, texts, Enabled and Pressed states. A click runs the button's
// definition (HostCommandControl.Click, which runs only an enabled one).
using System.Drawing;
using System.Windows.Forms;
using Color = System.Drawing.Color;

namespace StandInHost;

public class HostRibbonBar : Panel
{
    private readonly HostApplication m_application;
    private readonly FlowLayoutPanel m_tabStrip;
    private readonly FlowLayoutPanel m_body;
    private readonly Dictionary<string, string> m_selectedTabByRibbon = new();
    private readonly List<HostRibbonButton> m_buttons = new();
    private readonly ToolTip m_toolTip = new();
    private readonly System.Windows.Forms.Timer m_syncTimer = new() { Interval = 300 };
    private bool m_rebuildQueued;

    public HostRibbonBar(HostApplication application)
    {
        m_application = application;
        Dock = DockStyle.Top;
        Height = 118;
        m_body = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true, Padding = new Padding(2) };
        m_tabStrip = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 26, WrapContents = false, Padding = new Padding(2, 2, 2, 0) };
        Controls.Add(m_body);
        Controls.Add(m_tabStrip);

        application.UserInterface.RibbonChanged += (_, _) => QueueRebuild();
        application.UserInterface.ActiveEnvironmentChanged += (_, _) => QueueRebuild();

        // Icons and texts can change without an event (the definitions' setters are plain): the faces are
        // compared with their definitions a few times a second and redrawn when they differ.
        m_syncTimer.Tick += (_, _) => m_buttons.ForEach(button => button.Sync());
        m_syncTimer.Start();
        Rebuild();
    }

    /// <summary>The tab shown now (its internal name).</summary>
    public string? SelectedTab { get; private set; }

    public Color AccentColor { get; set; } = Color.FromArgb(0, 120, 215);

    /// <summary>Shows a tab of the active ribbon by internal name (as a click on its header does).</summary>
    public void SelectTab(string internalName)
    {
        m_selectedTabByRibbon[m_application.UserInterface.ActiveRibbon.InternalName] = internalName;
        Rebuild();
    }

    public void ApplyTheme(Color back, Color fore, Color accent)
    {
        BackColor = back;
        ForeColor = fore;
        AccentColor = accent;
        Rebuild();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            m_syncTimer.Dispose();
            m_toolTip.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>Rebuilding once per burst: the add-in adds tabs, panels and controls one by one.</summary>
    private void QueueRebuild()
    {
        if (m_rebuildQueued)
        {
            return;
        }

        if (!IsHandleCreated)
        {
            Rebuild();
            return;
        }

        m_rebuildQueued = true;
        BeginInvoke(new Action(() =>
        {
            m_rebuildQueued = false;
            Rebuild();
        }));
    }

    private void Rebuild()
    {
        SuspendLayout();
        m_buttons.Clear();
        DisposeChildren(m_tabStrip);
        DisposeChildren(m_body);

        HostRibbon ribbon = m_application.UserInterface.ActiveRibbon;
        List<HostRibbonTab> tabs = ribbon.Tabs.Items.Where(tab => tab.Visible).ToList();
        m_selectedTabByRibbon.TryGetValue(ribbon.InternalName, out string? wanted);
        HostRibbonTab? selected = tabs.FirstOrDefault(tab => tab.InternalName == wanted) ?? tabs.FirstOrDefault();
        SelectedTab = selected?.InternalName;

        foreach (HostRibbonTab tab in tabs)
        {
            bool isSelected = ReferenceEquals(tab, selected);
            var header = new Label
            {
                Text = tab.DisplayName,
                AutoSize = true,
                Padding = new Padding(8, 3, 8, 3),
                Margin = new Padding(0, 0, 2, 0),
                Cursor = Cursors.Hand,
                ForeColor = isSelected ? AccentColor : ForeColor,
                Font = new Font(Font, isSelected ? FontStyle.Bold | FontStyle.Underline : FontStyle.Regular),
                Tag = tab.InternalName,
            };
            string name = tab.InternalName;
            header.Click += (_, _) => SelectTab(name);
            m_tabStrip.Controls.Add(header);
        }

        if (selected != null)
        {
            foreach (HostRibbonPanel panel in selected.Panels.Items)
            {
                m_body.Controls.Add(BuildPanel(panel));
            }
        }

        ResumeLayout(true);
    }

    /// <summary>A ribbon panel: its controls in a row, its name below, a line on its right.</summary>
    private Control BuildPanel(HostRibbonPanel panel)
    {
        var box = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 0, 6, 0),
            Padding = new Padding(0, 0, 4, 0),
        };
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            MinimumSize = new Size(60, 66),
            Margin = new Padding(0),
        };
        foreach (HostCommandControl control in panel.Controls.Items)
        {
            var button = new HostRibbonButton(this, control, m_toolTip);
            m_buttons.Add(button);
            buttons.Controls.Add(button);
        }

        var caption = new Label
        {
            Text = panel.DisplayName,
            AutoSize = false,
            Height = 16,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.Gray,
            Margin = new Padding(0),
        };
        box.Controls.Add(buttons);
        box.Controls.Add(caption);
        box.Paint += (_, e) => e.Graphics.DrawLine(Pens.Silver, box.Width - 1, 2, box.Width - 1, box.Height - 2);
        return box;
    }

    private static void DisposeChildren(Control parent)
    {
        foreach (Control child in parent.Controls.Cast<Control>().ToList())
        {
            parent.Controls.Remove(child);
            child.Dispose();
        }
    }
}

/// <summary>A ribbon button (or split button: its face plus a drop-down of its buttons).</summary>
public class HostRibbonButton : FlowLayoutPanel
{
    private readonly HostRibbonBar m_bar;
    private readonly Button m_face;
    private readonly Button? m_arrow;
    private readonly ToolTip m_toolTip;
    private object? m_shownIcon;
    private string? m_shownText;
    private bool? m_shownEnabled;
    private bool? m_shownPressed;

    internal HostRibbonButton(HostRibbonBar bar, HostCommandControl control, ToolTip toolTip)
    {
        m_bar = bar;
        m_toolTip = toolTip;
        Control = control;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        WrapContents = false;
        Margin = new Padding(1);
        m_face = new Button
        {
            FlatStyle = FlatStyle.Flat,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = control.UseLargeIcon ? new Size(56, 62) : new Size(24, 24),
            TextImageRelation = control.UseLargeIcon ? TextImageRelation.ImageAboveText : TextImageRelation.ImageBeforeText,
            Margin = new Padding(0),
            UseVisualStyleBackColor = false,
        };
        m_face.FlatAppearance.BorderSize = 0;
        m_face.Click += (_, _) => Run(null);
        Controls.Add(m_face);

        if (control.Kind != "Button")
        {
            m_arrow = new Button { Text = "\u25BE", FlatStyle = FlatStyle.Flat, Width = 16, Anchor = AnchorStyles.Top | AnchorStyles.Bottom, Margin = new Padding(0) };
            m_arrow.FlatAppearance.BorderSize = 0;
            m_arrow.Click += (_, _) => ShowDropDown();
            Controls.Add(m_arrow);
        }

        Sync();
    }

    public HostCommandControl Control { get; }

    /// <summary>The definition on the button's face (for a split button, the one it shows now).</summary>
    public HostButtonDefinition Definition => (HostButtonDefinition)Control.DisplayedControl;

    /// <summary>Brings the face up to date with its definition (icon, text, tooltip, Enabled, Pressed).</summary>
    public void Sync()
    {
        HostButtonDefinition definition = Definition;
        stdole.IPictureDisp? icon = Control.UseLargeIcon ? definition.LargeIcon ?? definition.StandardIcon : definition.StandardIcon ?? definition.LargeIcon;
        bool childEnabled = Control.Children.Items.Any(child => ((HostButtonDefinition)child.ControlDefinition).Enabled);
        if (ReferenceEquals(icon, m_shownIcon) && definition.DisplayName == m_shownText
            && definition.Enabled == m_shownEnabled && definition.Pressed == m_shownPressed && (m_arrow == null || m_arrow.Enabled == childEnabled))
        {
            return;
        }

        m_shownIcon = icon;
        m_shownText = definition.DisplayName;
        m_shownEnabled = definition.Enabled;
        m_shownPressed = definition.Pressed;
        m_face.Image = ImageOf(icon, Control.UseLargeIcon ? 32 : 16);
        m_face.Text = Control.ShowText ? definition.DisplayName.Replace("\r\n", "\n") : string.Empty;
        m_face.Enabled = definition.Enabled;
        m_face.BackColor = definition.Pressed ? Blend(m_bar.AccentColor, m_bar.BackColor) : m_bar.BackColor;
        m_face.ForeColor = m_bar.ForeColor;
        m_face.FlatAppearance.BorderSize = definition.Pressed ? 1 : 0;
        m_face.FlatAppearance.BorderColor = m_bar.AccentColor;
        if (m_arrow != null)
        {
            m_arrow.Enabled = childEnabled;
            m_arrow.ForeColor = m_bar.ForeColor;
        }

        string tip = string.IsNullOrEmpty(definition.ToolTipText) ? definition.DescriptionText : definition.ToolTipText;
        m_toolTip.SetToolTip(m_face, definition.DisplayName + (string.IsNullOrEmpty(tip) ? "" : "\n" + tip)
            + (definition.Enabled ? "" : "\n(disabled)") + (definition.Pressed ? "\n(on)" : ""));
    }

    private void Run(HostButtonDefinition? child)
    {
        try
        {
            Control.Click(child);
        }
        catch (Exception exception)
        {
            MessageBox.Show(FindForm(), exception.Message, "Stand-in host: command failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        Sync();
    }

    private void ShowDropDown()
    {
        var menu = new ContextMenuStrip();
        foreach (HostCommandControl child in Control.Children.Items)
        {
            var definition = (HostButtonDefinition)child.ControlDefinition;
            var item = new ToolStripMenuItem(definition.DisplayName, ImageOf(definition.StandardIcon, 16))
            {
                Enabled = definition.Enabled,
                Checked = definition.Pressed,
            };
            item.Click += (_, _) => Run(definition);
            menu.Items.Add(item);
        }

        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        menu.Show(m_face, new Point(0, m_face.Height));
    }

    /// <summary>The add-in's pictures are managed ones holding an Image (PictureDispConverter.ManagedPictureDisp).</summary>
    private static Image? ImageOf(stdole.IPictureDisp? picture, int size)
    {
        // An icon that is not a managed object with an Image property shows no image in this stub,
        // unlike the real host, which draws any IPictureDisp it is given.
        if (picture?.GetType().GetProperty("Image")?.GetValue(picture) is not Image image)
        {
            return null;
        }

        return image.Width == size && image.Height == size ? image : new Bitmap(image, new Size(size, size));
    }

    private static Color Blend(Color a, Color b) =>
        Color.FromArgb((a.R + 2 * b.R) / 3, (a.G + 2 * b.G) / 3, (a.B + 2 * b.B) / 3);
}
