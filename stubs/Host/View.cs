// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's graphics view: a View per
// document with its Camera (eye, target, up vector, perspective flag, extents; ViewToModelSpace / ModelToViewSpace by a
// plain projection) and ViewFrame (where the view is on the screen), and HostGraphicsWindow, the WinForms control that
// draws the active document's view: each part's box shaded, highlight sets as highlights, the running interaction's
// graphics, and the status bar text. While an interactive command runs, the control raises its mouse moves and clicks
// to the InteractionEvents' MouseEvents, and Esc terminates it. Middle-drag orbits, the wheel zooms.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Inventor;
using Point = Inventor.Point;
using View = Inventor.View;

namespace StandInHost;

/// <summary>A document's view in the graphics window: its camera and frame.</summary>
public class HostView : View
{
    private static readonly ConditionalWeakTable<HostDocument, HostView> s_views = new();

    private HostView(HostDocument document)
    {
        Document = document;
        Cam = new HostCamera(this);
        Frame = new HostViewFrame(this);
        Cam.Fit();
    }

    /// <summary>The view of a document (made, fitted to the model, on first use).</summary>
    public static HostView Of(HostDocument document) => s_views.GetValue(document, d => new HostView(d));

    public HostDocument Document { get; }

    public HostApplication Application => Document.Application;

    public ObjectTypeEnum Type => HostErrors.Named<ObjectTypeEnum>("kViewObject");

    public HostCamera Cam { get; }

    public Camera Camera => Cam;

    public HostViewFrame Frame { get; }

    public ViewFrame ViewFrame => Frame;

    /// <summary>The view's size in pixels: the graphics window's, or 800 x 600 while there is none.</summary>
    public Size Size
    {
        get
        {
            Size size = HostGraphicsWindow.Peek(Application)?.ViewSize ?? Size.Empty;
            return size.Width > 0 && size.Height > 0 ? size : new Size(800, 600);
        }
    }

    /// <summary>Redraws the view (the graphics window, when this is the view it shows).</summary>
    public void Update() => Application.RedrawView();

    /// <summary>The part bodies the view shows: each visible, unsuppressed part occurrence (or the part itself), placed in the document's coordinates.</summary>
    public IEnumerable<(HostOccurrence? Occurrence, HostSurfaceBody Body, BodyPlacement Placement)> Bodies() => Document switch
    {
        HostPartDocument part => new[] { ((HostOccurrence?)null, part.Definition.Body, BodyPlacement.Identity) },
        HostAssemblyDocument assembly => HostRayCast.PartBodies(assembly.Definition)
            .Where(body => body.Occurrence.Visible)
            .Select(body => ((HostOccurrence?)body.Occurrence, body.Body, body.Placement)),
        _ => Enumerable.Empty<(HostOccurrence?, HostSurfaceBody, BodyPlacement)>(),
    };

    public override string ToString() => "View of " + Document.DisplayName;
}

/// <summary>Where the view's top-left corner is on the screen, in pixels.</summary>
public class HostViewFrame : ViewFrame
{
    private readonly HostView m_view;

    internal HostViewFrame(HostView view)
    {
        m_view = view;
    }

    private System.Drawing.Point Origin
    {
        get
        {
            HostGraphicsWindow? window = HostGraphicsWindow.Peek(m_view.Application);
            return window != null && window.IsHandleCreated ? window.PointToScreen(System.Drawing.Point.Empty) : System.Drawing.Point.Empty;
        }
    }

    public int Left => Origin.X;

    public int Top => Origin.Y;

    public int Width => m_view.Size.Width;

    public int Height => m_view.Size.Height;
}

/// <summary>
/// The view's camera. Orthographic: model points project along the view direction; Extent (cm) is the height the view
/// shows. Perspective: points project through the eye, with the same scale at the target's distance. View positions
/// are pixels from the view's top-left corner, y down. ViewToModelSpace gives the point under a view position on the
/// camera's near plane (the plane through the eye in orthographic, just in front of the eye in perspective), so it
/// lies in front of the model.
/// </summary>
public class HostCamera : Camera
{
    private readonly HostView m_view;
    private Vec3 m_eye = new(1, -1, 1);
    private Vec3 m_target;
    private Vec3 m_up = new(0, 0, 1);

    internal HostCamera(HostView view)
    {
        m_view = view;
    }

    public Point Eye
    {
        get => m_eye.ToPoint();
        set => m_eye = Vec3.Of(value);
    }

    public Point Target
    {
        get => m_target.ToPoint();
        set => m_target = Vec3.Of(value);
    }

    /// <summary>The up direction (made square to the view direction when used).</summary>
    public UnitVector UpVector => new HostUnitVector(m_up.X, m_up.Y, m_up.Z);

    public bool Perspective { get; set; }

    /// <summary>The model height (cm) the view shows, at the target's distance.</summary>
    public double Extent { get; set; } = 100;

    /// <summary>Looks at the middle of the model from the current direction, far enough to see all of it.</summary>
    public void Fit()
    {
        (Vec3 min, Vec3 max) = Bounds();
        Vec3 center = (min + max) * 0.5;
        double radius = Math.Max((max - min).Length / 2, 1);
        Vec3 direction = (m_eye - m_target).Normalized();
        if (direction.Length < 0.5)
        {
            direction = new Vec3(1, -1, 1).Normalized();
        }

        m_target = center;
        m_eye = center + direction * (radius * 4);
        Size size = m_view.Size;
        Extent = 2.3 * radius * Math.Max(1, (double)size.Height / size.Width);
    }

    /// <summary>Turns the eye around the target: yaw about the up vector, pitch about the view's right, in radians.</summary>
    public void Orbit(double yaw, double pitch)
    {
        (Vec3 forward, Vec3 right, Vec3 up) = Basis();
        Vec3 offset = m_eye - m_target;
        offset = Rotate(offset, m_up, yaw);
        Vec3 turnedRight = Rotate(right, m_up, yaw);
        Vec3 pitched = Rotate(offset, turnedRight, pitch);
        if (Math.Abs(pitched.Normalized().Dot(m_up)) < 0.995)
        {
            offset = pitched;
        }

        m_eye = m_target + offset;
    }

    public Point2d ModelToViewSpace(Point ModelPoint)
    {
        (double x, double y, _) = Project(Vec3.Of(ModelPoint));
        return new HostPoint2d(x, y);
    }

    public Point ViewToModelSpace(Point2d ViewPoint)
    {
        (Vec3 forward, Vec3 right, Vec3 up) = Basis();
        double scale = Scale;
        Size size = m_view.Size;
        Vec3 offset = right * ((ViewPoint.X - size.Width / 2.0) / scale) + up * ((size.Height / 2.0 - ViewPoint.Y) / scale);
        if (!Perspective)
        {
            return (m_eye + offset).ToPoint();
        }

        double distance = TargetDistance;
        double near = distance * NearFraction;
        return (m_eye + forward * near + offset * (near / distance)).ToPoint();
    }

    private const double NearFraction = 0.05;

    /// <summary>Pixels per cm at the target's distance.</summary>
    private double Scale => m_view.Size.Height / Math.Max(Extent, 1e-9);

    private double TargetDistance => Math.Max((m_target - m_eye).Length, 1e-9);

    /// <summary>View x, y (pixels) and depth (cm in front of the eye) of a model point. Depth &lt;= 0 is behind the eye.</summary>
    public (double X, double Y, double Depth) Project(Vec3 point)
    {
        (Vec3 forward, Vec3 right, Vec3 up) = Basis();
        Vec3 d = point - m_eye;
        double depth = d.Dot(forward);
        double factor = Perspective ? (depth > 1e-9 ? TargetDistance / depth : 1e6) : 1;
        double scale = Scale * factor;
        Size size = m_view.Size;
        return (size.Width / 2.0 + d.Dot(right) * scale, size.Height / 2.0 - d.Dot(up) * scale, depth);
    }

    /// <summary>Forward (eye to target), right and up, unit and square to each other.</summary>
    public (Vec3 Forward, Vec3 Right, Vec3 Up) Basis()
    {
        Vec3 forward = (m_target - m_eye).Normalized();
        Vec3 right = forward.Cross(m_up);
        if (right.Length < 1e-9)
        {
            right = forward.Cross(Math.Abs(forward.Z) < 0.9 ? new Vec3(0, 0, 1) : new Vec3(0, 1, 0));
        }

        right = right.Normalized();
        return (forward, right, right.Cross(forward).Normalized());
    }

    private (Vec3 Min, Vec3 Max) Bounds()
    {
        var corners = new List<Vec3>();
        foreach ((_, HostSurfaceBody body, BodyPlacement placement) in m_view.Bodies())
        {
            Vec3 size = body.Size;
            foreach (double x in new[] { 0, size.X })
            foreach (double y in new[] { 0, size.Y })
            foreach (double z in new[] { 0, size.Z })
            {
                corners.Add(placement.PointToOuter(new Vec3(x, y, z)));
            }
        }

        if (corners.Count == 0)
        {
            return (new Vec3(-10, -10, -10), new Vec3(10, 10, 10));
        }

        return (new Vec3(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Min(c => c.Z)),
            new Vec3(corners.Max(c => c.X), corners.Max(c => c.Y), corners.Max(c => c.Z)));
    }

    private static Vec3 Rotate(Vec3 v, Vec3 axis, double angle)
    {
        Vec3 k = axis.Normalized();
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        return v * cos + k.Cross(v) * sin + k * (k.Dot(v) * (1 - cos));
    }
}

/// <summary>
/// The graphics window: a control that draws the active document's view. While an interaction runs, mouse moves and
/// clicks over it are raised to the interaction's MouseEvents (MoveMouse / ClickMouse do the same from code) and Esc
/// terminates the interaction (PressEscape). The status bar text shows in a label along its bottom.
/// </summary>
public class HostGraphicsWindow : Control
{
    private static readonly ConditionalWeakTable<HostApplication, HostGraphicsWindow> s_windows = new();
    private const int ClickSlopPixels = 4;

    private readonly HostApplication m_application;
    private readonly Label m_statusLabel;
    private readonly System.Windows.Forms.Timer m_redrawTimer;
    private System.Drawing.Point m_mouseDown;
    private System.Drawing.Point m_lastDrag;
    private bool m_orbiting;
    private int m_lastSignature;

    private HostGraphicsWindow(HostApplication application)
    {
        m_application = application;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        BackColor = System.Drawing.Color.FromArgb(236, 240, 245);
        m_statusLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 22,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = System.Drawing.Color.FromArgb(222, 226, 232),
            ForeColor = System.Drawing.Color.FromArgb(40, 40, 40),
            Padding = new Padding(6, 0, 0, 0),
        };
        Controls.Add(m_statusLabel);
        UpdateStatusText();
        application.StatusBarTextChanged += Application_StatusBarTextChanged;

        // Highlight sets, document switches and model changes don't announce themselves: a timer repaints when
        // what the view shows has changed.
        m_redrawTimer = new System.Windows.Forms.Timer { Interval = 250 };
        m_redrawTimer.Tick += (_, _) =>
        {
            int signature = Signature();
            if (signature != m_lastSignature)
            {
                m_lastSignature = signature;
                Invalidate();
            }
        };
    }

    /// <summary>The application's graphics window (made on first use, or again after it was disposed).</summary>
    public static HostGraphicsWindow Of(HostApplication application)
    {
        if (s_windows.TryGetValue(application, out HostGraphicsWindow? window) && !window.IsDisposed)
        {
            return window;
        }

        s_windows.Remove(application);
        window = new HostGraphicsWindow(application);
        s_windows.Add(application, window);
        return window;
    }

    /// <summary>The graphics window if one was made (and not disposed), without making one.</summary>
    public static HostGraphicsWindow? Peek(HostApplication application) =>
        s_windows.TryGetValue(application, out HostGraphicsWindow? window) && !window.IsDisposed ? window : null;

    protected override Size DefaultSize => new(800, 622);

    /// <summary>The drawing area (the control without its status line).</summary>
    public Size ViewSize => new(ClientSize.Width, Math.Max(0, ClientSize.Height - m_statusLabel.Height));

    /// <summary>The view shown: the active document's.</summary>
    public HostView? View => m_application.ActiveView as HostView;

    /// <summary>The status text shown along the bottom.</summary>
    public string StatusText => m_statusLabel.Text;

    /// <summary>
    /// A mouse move at view position (x, y): raised to the running interaction's MouseEvents with the model point under
    /// it (Camera.ViewToModelSpace). Returns whether an OnMouseMove was raised.
    /// </summary>
    public bool MoveMouse(double x, double y, MouseButtonEnum button = MouseButtonEnum.kNoneMouseButton, ShiftStateEnum shiftKeys = HostShiftStates.None)
    {
        HostInteractionEvents? interaction = m_application.Commands.ActiveInteraction;
        HostView? view = View;
        if (interaction == null || view == null)
        {
            return false;
        }

        var viewPosition = new HostPoint2d(x, y);
        bool raised = interaction.Mouse.RaiseMouseMove(button, shiftKeys, view.Cam.ViewToModelSpace(viewPosition), viewPosition, view);
        Invalidate();
        return raised;
    }

    public bool MoveMouse(Point2d viewPosition) => MoveMouse(viewPosition.X, viewPosition.Y);

    /// <summary>A click at view position (x, y), raised to the running interaction's MouseEvents. Returns whether it was raised.</summary>
    public bool ClickMouse(double x, double y, MouseButtonEnum button = MouseButtonEnum.kLeftMouseButton, ShiftStateEnum shiftKeys = HostShiftStates.None)
    {
        HostInteractionEvents? interaction = m_application.Commands.ActiveInteraction;
        HostView? view = View;
        if (interaction == null || view == null)
        {
            return false;
        }

        var viewPosition = new HostPoint2d(x, y);
        interaction.Mouse.RaiseMouseClick(button, shiftKeys, view.Cam.ViewToModelSpace(viewPosition), viewPosition, view);
        Invalidate();
        return true;
    }

    public bool ClickMouse(Point2d viewPosition, MouseButtonEnum button = MouseButtonEnum.kLeftMouseButton) =>
        ClickMouse(viewPosition.X, viewPosition.Y, button);

    /// <summary>Esc: terminates the running interaction (OnTerminate). Returns whether one was running.</summary>
    public bool PressEscape()
    {
        HostInteractionEvents? interaction = m_application.Commands.ActiveInteraction;
        interaction?.Terminate();
        Invalidate();
        return interaction != null;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        m_redrawTimer.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            m_redrawTimer.Dispose();
            m_application.StatusBarTextChanged -= Application_StatusBarTextChanged;
        }

        base.Dispose(disposing);
    }

    protected override bool IsInputKey(Keys keyData) => keyData == Keys.Escape || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape)
        {
            PressEscape();
            e.Handled = true;
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        if (m_application.Commands.ActiveInteraction != null && !Focused)
        {
            Focus();
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        m_mouseDown = m_lastDrag = e.Location;
        m_orbiting = e.Button == MouseButtons.Middle;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (m_orbiting && e.Button == MouseButtons.Middle && View is { } view)
        {
            view.Cam.Orbit(-(e.X - m_lastDrag.X) * 0.01, -(e.Y - m_lastDrag.Y) * 0.01);
            m_lastDrag = e.Location;
            Invalidate();
            return;
        }

        MoveMouse(e.X, e.Y, ToButton(e.Button), ShiftState());
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        bool wasOrbiting = m_orbiting;
        m_orbiting = false;
        if (wasOrbiting || Math.Abs(e.X - m_mouseDown.X) > ClickSlopPixels || Math.Abs(e.Y - m_mouseDown.Y) > ClickSlopPixels)
        {
            return;
        }

        ClickMouse(e.X, e.Y, ToButton(e.Button), ShiftState());
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (View is { } view)
        {
            view.Cam.Extent *= Math.Pow(0.9, e.Delta / 120.0);
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        HostView? view = View;
        using var captionFont = new Font(Font.FontFamily, 9f);
        Size size = ViewSize;
        if (view == null || size.Width <= 0 || size.Height <= 0)
        {
            TextRenderer.DrawText(g, "No document", captionFont, new System.Drawing.Point(8, 8), System.Drawing.Color.DimGray);
            return;
        }

        HostCamera camera = view.Cam;
        using (Bitmap model = RenderModel(view, size))
        {
            g.DrawImageUnscaled(model, 0, 0);
        }

        g.SmoothingMode = SmoothingMode.AntiAlias;
        DrawInteractionGraphics(g, camera);
        string caption = $"{view.Document.DisplayName}  ({(camera.Perspective ? "perspective" : "orthographic")})";
        TextRenderer.DrawText(g, caption, captionFont, new System.Drawing.Point(8, 8), System.Drawing.Color.FromArgb(60, 60, 70));
    }

    /// <summary>
    /// Draws the part boxes with a depth buffer: each face facing the camera filled (shaded by its angle to the view,
    /// blended with its highlight colour when a highlight set holds it), then its edges where they are not hidden.
    /// </summary>
    private Bitmap RenderModel(HostView view, Size size)
    {
        int width = size.Width, height = size.Height;
        var pixels = new int[width * height];
        var depths = new float[width * height];
        var owners = new int[width * height];
        int background = BackColor.ToArgb();
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = background;
            depths[i] = float.MaxValue;
        }

        HostCamera camera = view.Cam;
        (Vec3 forward, _, _) = camera.Basis();
        Vec3 eye = Vec3.Of(camera.Eye);
        List<(HostHighlightSet Set, object Item)> highlighted = view.Document.Highlights.Items
            .SelectMany(set => set.Cast<object>().Select(item => (set, item))).ToList();
        var edges = new List<((double X, double Y, double Depth)[] Corners, int Color, bool Thick, int Owner)>();
        int owner = 0;
        foreach ((HostOccurrence? occurrence, HostSurfaceBody body, BodyPlacement placement) in view.Bodies())
        {
            owner++;
            System.Drawing.Color baseColor = ColorOf(body);
            for (int index = 0; index < 6; index++)
            {
                HostFace face = body.FaceAt(index);
                Vec3 normal = placement.DirectionToOuter(face.LocalNormal).Normalized();
                Vec3 center = placement.PointToOuter(face.LocalCenter);
                Vec3 toFace = camera.Perspective ? (center - eye).Normalized() : forward;
                if (normal.Dot(toFace) >= -1e-9)
                {
                    continue; // facing away
                }

                var corners = face.LocalCorners().Select(c => camera.Project(placement.PointToOuter(c))).ToArray();
                if (corners.Any(p => p.Depth <= 1e-6))
                {
                    continue; // behind the eye
                }

                double light = 0.45 + 0.55 * Math.Abs(normal.Dot(forward));
                System.Drawing.Color fill = System.Drawing.Color.FromArgb(
                    (int)(baseColor.R * light), (int)(baseColor.G * light), (int)(baseColor.B * light));
                System.Drawing.Color? highlight = HighlightOf(highlighted, occurrence, body, face);
                if (highlight is { } h)
                {
                    fill = System.Drawing.Color.FromArgb((fill.R + h.R * 2) / 3, (fill.G + h.G * 2) / 3, (fill.B + h.B * 2) / 3);
                }

                FillTriangle(pixels, depths, owners, width, height, camera.Perspective, corners[0], corners[1], corners[2], fill.ToArgb(), owner);
                FillTriangle(pixels, depths, owners, width, height, camera.Perspective, corners[0], corners[2], corners[3], fill.ToArgb(), owner);
                edges.Add((corners, (highlight ?? System.Drawing.Color.FromArgb(70, 70, 80)).ToArgb(), highlight != null, owner));
            }
        }

        foreach (var edge in edges)
        {
            for (int i = 0; i < 4; i++)
            {
                DrawEdge(pixels, owners, width, height, edge.Corners[i], edge.Corners[(i + 1) % 4], edge.Color, edge.Thick, edge.Owner);
            }
        }

        var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        System.Drawing.Imaging.BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height),
            System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            for (int row = 0; row < height; row++)
            {
                System.Runtime.InteropServices.Marshal.Copy(pixels, row * width, data.Scan0 + row * data.Stride, width);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        return bitmap;
    }

    /// <summary>Fills a triangle where it is nearer than what is drawn (depth interpolated across the screen).</summary>
    private static void FillTriangle(int[] pixels, float[] depths, int[] owners, int width, int height, bool perspective,
        (double X, double Y, double Depth) a, (double X, double Y, double Depth) b, (double X, double Y, double Depth) c, int color, int owner)
    {
        double area = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        if (Math.Abs(area) < 1e-9)
        {
            return;
        }

        int minX = Math.Max(0, (int)Math.Floor(Math.Min(a.X, Math.Min(b.X, c.X))));
        int maxX = Math.Min(width - 1, (int)Math.Ceiling(Math.Max(a.X, Math.Max(b.X, c.X))));
        int minY = Math.Max(0, (int)Math.Floor(Math.Min(a.Y, Math.Min(b.Y, c.Y))));
        int maxY = Math.Min(height - 1, (int)Math.Ceiling(Math.Max(a.Y, Math.Max(b.Y, c.Y))));
        for (int y = minY; y <= maxY; y++)
        {
            double py = y + 0.5;
            for (int x = minX; x <= maxX; x++)
            {
                double px = x + 0.5;
                double wa = ((b.X - px) * (c.Y - py) - (b.Y - py) * (c.X - px)) / area;
                double wb = ((c.X - px) * (a.Y - py) - (c.Y - py) * (a.X - px)) / area;
                double wc = 1 - wa - wb;
                if (wa < -1e-9 || wb < -1e-9 || wc < -1e-9)
                {
                    continue;
                }

                // Depth is linear across the screen in orthographic; in perspective its inverse is.
                float depth = perspective
                    ? (float)(1 / (wa / a.Depth + wb / b.Depth + wc / c.Depth))
                    : (float)(wa * a.Depth + wb * b.Depth + wc * c.Depth);
                int i = y * width + x;
                if (depth < depths[i])
                {
                    depths[i] = depth;
                    pixels[i] = color;
                    owners[i] = owner;
                }
            }
        }
    }

    /// <summary>Draws a body's edge where the body itself shows (or nothing does), so hidden edges stay hidden.</summary>
    private static void DrawEdge(int[] pixels, int[] owners, int width, int height,
        (double X, double Y, double Depth) a, (double X, double Y, double Depth) b, int color, bool thick, int owner)
    {
        int steps = (int)Math.Ceiling(Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y))) + 1;
        for (int step = 0; step <= steps; step++)
        {
            double t = (double)step / steps;
            int x = (int)Math.Floor(a.X + (b.X - a.X) * t);
            int y = (int)Math.Floor(a.Y + (b.Y - a.Y) * t);
            for (int dx = 0; dx <= (thick ? 1 : 0); dx++)
            for (int dy = 0; dy <= (thick ? 1 : 0); dy++)
            {
                int px = x + dx, py = y + dy;
                if (px < 0 || py < 0 || px >= width || py >= height)
                {
                    continue;
                }

                int i = py * width + px;
                if (owners[i] == owner || owners[i] == 0)
                {
                    pixels[i] = color;
                }
            }
        }
    }

    private void DrawInteractionGraphics(Graphics g, HostCamera camera)
    {
        HostInteractionEvents? interaction = m_application.Commands.ActiveInteraction;
        if (interaction == null)
        {
            return;
        }

        foreach (HostGraphicsNode node in interaction.Graphics.Preview.Items.Where(n => n.Visible).ToList())
        {
            foreach (HostLineGraphics line in node.Primitives.OrderBy(p => p.DepthPriority).ToList())
            {
                foreach ((Vec3 from, Vec3 to, System.Drawing.Color color) in line.Segments())
                {
                    var a = camera.Project(from);
                    var b = camera.Project(to);
                    if (a.Depth <= 1e-6 || b.Depth <= 1e-6)
                    {
                        continue;
                    }

                    using var pen = new Pen(color, (float)Math.Max(1, Math.Min(16, line.LineWeight))) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                    g.DrawLine(pen, (float)a.X, (float)a.Y, (float)b.X, (float)b.Y);
                }
            }
        }
    }

    /// <summary>The highlight colour for a face when a highlight set holds it, its body, or its occurrence or one above it.</summary>
    private static System.Drawing.Color? HighlightOf(List<(HostHighlightSet Set, object Item)> highlighted, HostOccurrence? occurrence,
        HostSurfaceBody body, HostFace face)
    {
        foreach ((HostHighlightSet set, object item) in highlighted)
        {
            bool hit = item switch
            {
                HostOccurrence o => occurrence != null && IsSameOrAbove(o, occurrence),
                HostFaceProxy proxy => occurrence != null && ReferenceEquals(proxy.Native, face) && SameOccurrence(proxy.Occurrence, occurrence),
                HostFace native => occurrence == null && ReferenceEquals(native, face),
                HostSurfaceBodyProxy proxy => occurrence != null && ReferenceEquals(proxy.Native, body) && SameOccurrence(proxy.Occurrence, occurrence),
                HostSurfaceBody native => occurrence == null && ReferenceEquals(native, body),
                _ => false,
            };
            if (hit)
            {
                return set.Color is HostColor color ? color.ToDrawingColor() : System.Drawing.Color.FromArgb(80, 160, 255);
            }
        }

        return null;
    }

    private static bool IsSameOrAbove(HostOccurrence candidate, HostOccurrence leaf)
    {
        for (HostOccurrence? current = leaf; current != null; current = current.ParentOccurrence as HostOccurrence)
        {
            if (SameOccurrence(candidate, current))
            {
                return true;
            }
        }

        return false;
    }

    private static bool SameOccurrence(HostOccurrence? a, HostOccurrence? b) =>
        ReferenceEquals(a, b)
        || (a != null && b != null && ReferenceEquals(a.Native, b.Native)
            && SameOccurrence(a.ParentOccurrence as HostOccurrence, b.ParentOccurrence as HostOccurrence));

    private static readonly System.Drawing.Color[] s_palette =
    {
        System.Drawing.Color.FromArgb(150, 165, 185), System.Drawing.Color.FromArgb(200, 200, 205), System.Drawing.Color.FromArgb(95, 95, 100),
        System.Drawing.Color.FromArgb(190, 170, 130), System.Drawing.Color.FromArgb(140, 180, 150), System.Drawing.Color.FromArgb(185, 140, 140),
    };

    /// <summary>A plain colour per material.</summary>
    private static System.Drawing.Color ColorOf(HostSurfaceBody body)
    {
        string material = body.ComponentDefinition.MaterialAsset?.DisplayName ?? string.Empty;
        int hash = material.Aggregate(17, (h, c) => unchecked(h * 31 + c));
        return s_palette[(hash & 0x7fffffff) % s_palette.Length];
    }

    /// <summary>A hash of what the view shows: document, camera, bodies and placements, highlights, interaction graphics.</summary>
    private int Signature()
    {
        HostView? view = View;
        if (view == null)
        {
            return 0;
        }

        int hash = view.GetHashCode();
        void Add(double value) => hash = unchecked(hash * 31 + value.GetHashCode());
        HostCamera camera = view.Cam;
        foreach (Vec3 v in new[] { Vec3.Of(camera.Eye), Vec3.Of(camera.Target), Vec3.Of(camera.UpVector) })
        {
            Add(v.X);
            Add(v.Y);
            Add(v.Z);
        }

        Add(camera.Extent);
        Add(camera.Perspective ? 1 : 0);
        foreach ((HostOccurrence? occurrence, HostSurfaceBody body, BodyPlacement placement) in view.Bodies())
        {
            Add(occurrence?.GetHashCode() ?? 0);
            Add(body.Size.X + 3 * body.Size.Y + 7 * body.Size.Z);
            Add(placement.ToOuter.Sum());
        }

        foreach (HostHighlightSet set in view.Document.Highlights.Items)
        {
            foreach (object item in set)
            {
                Add(item.GetHashCode());
            }
        }

        HostInteractionEvents? interaction = m_application.Commands.ActiveInteraction;
        Add(interaction?.GetHashCode() ?? 0);
        foreach (HostGraphicsNode node in interaction?.Graphics.Preview.Items ?? new List<HostGraphicsNode>())
        {
            Add(node.Id);
        }

        return hash;
    }

    private void Application_StatusBarTextChanged(object? sender, EventArgs e) => UpdateStatusText();

    private void UpdateStatusText() =>
        m_statusLabel.Text = m_application.StatusBarText.Length > 0 ? m_application.StatusBarText : "Ready";

    private static MouseButtonEnum ToButton(MouseButtons buttons) =>
        (buttons & MouseButtons.Left) != 0 ? MouseButtonEnum.kLeftMouseButton
        : (buttons & MouseButtons.Right) != 0 ? MouseButtonEnum.kRightMouseButton
        : (buttons & MouseButtons.Middle) != 0 ? MouseButtonEnum.kMiddleMouseButton
        : MouseButtonEnum.kNoneMouseButton;

    private static ShiftStateEnum ShiftState()
    {
        Keys keys = ModifierKeys;
        return (ShiftStateEnum)(((keys & Keys.Shift) != 0 ? 1 : 0) | ((keys & Keys.Control) != 0 ? 2 : 0) | ((keys & Keys.Alt) != 0 ? 4 : 0));
    }
}

internal static class HostViewRedraw
{
    /// <summary>Repaints the graphics window, if there is one.</summary>
    public static void RedrawView(this HostApplication application) => HostGraphicsWindow.Peek(application)?.Invalidate();
}
