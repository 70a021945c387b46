// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's interactive commands:
// InteractionEvents (Start / Stop; one runs at a time, and starting another, Esc or StopActiveCommand terminates the
// running one with OnTerminate), their MouseEvents (OnMouseMove / OnMouseClick, raised by the graphics window or by
// the public Raise* methods), and their InteractionGraphics: preview client graphics (nodes with line graphics) and
// graphics data sets (coordinate and colour sets), which the graphics window draws while the interaction runs.
using System.Collections;
using Inventor;

namespace StandInHost;

public class HostInteractionEvents : InteractionEvents
{
    private readonly HostApplication m_application;

    internal HostInteractionEvents(HostApplication application)
    {
        m_application = application;
        Mouse = new HostMouseEvents(application);
        Graphics = new HostInteractionGraphics();
    }

    public event InteractionEventsSink_OnTerminateEventHandler? OnTerminate;

    public HostMouseEvents Mouse { get; }

    public MouseEvents MouseEvents => Mouse;

    public HostInteractionGraphics Graphics { get; }

    public InteractionGraphics InteractionGraphics => Graphics;

    /// <summary>Between Start and Stop (or a termination).</summary>
    public bool IsRunning { get; private set; }

    /// <summary>Shown in the status bar while the interaction runs, when set (the host's InteractionEvents.StatusBarText).</summary>
    public string StatusBarText { get; set; } = string.Empty;

    /// <summary>Starts the interaction; a different one still running is terminated first, as a new command ends the last.</summary>
    public void Start()
    {
        if (IsRunning)
        {
            return;
        }

        HostInteractionEvents? running = m_application.Commands.ActiveInteraction;
        if (running != null && !ReferenceEquals(running, this))
        {
            running.Terminate();
        }

        IsRunning = true;
        m_application.Commands.ActiveInteraction = this;
        if (StatusBarText.Length > 0)
        {
            m_application.StatusBarText = StatusBarText;
        }

        m_application.RedrawView();
    }

    /// <summary>Ends the interaction without raising OnTerminate; its graphics leave the view and the status bar is cleared.</summary>
    public void Stop()
    {
        if (!IsRunning)
        {
            return;
        }

        IsRunning = false;
        m_application.StatusBarText = string.Empty;
        if (ReferenceEquals(m_application.Commands.ActiveInteraction, this))
        {
            m_application.Commands.ActiveInteraction = null;
        }

        m_application.RedrawView();
    }

    /// <summary>Esc, another command or StopActiveCommand: raises OnTerminate, then stops the interaction if the handlers did not.</summary>
    public void Terminate()
    {
        if (!IsRunning)
        {
            return;
        }

        EventRaiser.Raise(m_application, OnTerminate, handler => handler());
        Stop();
    }
}

public class HostMouseEvents : MouseEvents
{
    private readonly HostApplication m_application;

    internal HostMouseEvents(HostApplication application)
    {
        m_application = application;
    }

    public event MouseEventsSink_OnMouseClickEventHandler? OnMouseClick;
    public event MouseEventsSink_OnMouseMoveEventHandler? OnMouseMove;

    /// <summary>OnMouseMove is raised only when enabled (off by default, as in the host).</summary>
    public bool MouseMoveEnabled { get; set; }

    /// <summary>Raises OnMouseMove when MouseMoveEnabled; returns whether it was raised.</summary>
    public bool RaiseMouseMove(MouseButtonEnum button, ShiftStateEnum shiftKeys, Point modelPosition, Point2d viewPosition, View view)
    {
        if (!MouseMoveEnabled)
        {
            return false;
        }

        EventRaiser.Raise(m_application, OnMouseMove, handler => handler(button, shiftKeys, modelPosition, viewPosition, view));
        return true;
    }

    public void RaiseMouseClick(MouseButtonEnum button, ShiftStateEnum shiftKeys, Point modelPosition, Point2d viewPosition, View view) =>
        EventRaiser.Raise(m_application, OnMouseClick, handler => handler(button, shiftKeys, modelPosition, viewPosition, view));
}

/// <summary>The shift keys, as the host numbers them (the declared ShiftStateEnum names no members).</summary>
public static class HostShiftStates
{
    public const ShiftStateEnum None = 0;
    public const ShiftStateEnum Shift = (ShiftStateEnum)1;
    public const ShiftStateEnum Ctrl = (ShiftStateEnum)2;
    public const ShiftStateEnum Alt = (ShiftStateEnum)4;
}

public class HostInteractionGraphics : InteractionGraphics
{
    internal HostInteractionGraphics()
    {
        Preview = new HostClientGraphics();
        DataSets = new HostGraphicsDataSets();
    }

    public ObjectTypeEnum Type => HostErrors.Named<ObjectTypeEnum>("kInteractionGraphicsObject");

    public HostClientGraphics Preview { get; }

    public ClientGraphics PreviewClientGraphics => Preview;

    public HostGraphicsDataSets DataSets { get; }

    public GraphicsDataSets GraphicsDataSets => DataSets;
}

/// <summary>Graphics nodes, 1-based; node ids are unique in the collection.</summary>
public class HostClientGraphics : ClientGraphics
{
    internal readonly List<HostGraphicsNode> Items = new();

    public int Count => Items.Count;

    public GraphicsNode this[int Index] => Index >= 1 && Index <= Items.Count
        ? Items[Index - 1]
        : throw HostErrors.InvalidArgument($"Index {Index} is outside 1..{Items.Count}.");

    public GraphicsNode AddNode(int NodeId)
    {
        if (Items.Any(node => node.Id == NodeId))
        {
            throw HostErrors.InvalidArgument($"A graphics node with id {NodeId} already exists.");
        }

        var node = new HostGraphicsNode(this, NodeId);
        Items.Add(node);
        return node;
    }

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
}

public class HostGraphicsNode : GraphicsNode
{
    private readonly HostClientGraphics m_owner;
    internal readonly List<HostLineGraphics> Primitives = new();

    internal HostGraphicsNode(HostClientGraphics owner, int id)
    {
        m_owner = owner;
        Id = id;
    }

    public int Id { get; }

    public bool Visible { get; set; } = true;

    public bool IsDeleted { get; private set; }

    public LineGraphics AddLineGraphics()
    {
        var line = new HostLineGraphics();
        Primitives.Add(line);
        return line;
    }

    public void Delete()
    {
        IsDeleted = true;
        Primitives.Clear();
        m_owner.Items.Remove(this);
    }

    public IEnumerator GetEnumerator() => Primitives.ToList().GetEnumerator();
}

/// <summary>Line segments between coordinates 1-2, 3-4, ... of its coordinate set, in its colour set's colours.</summary>
public class HostLineGraphics : LineGraphics
{
    public GraphicsCoordinateSet CoordinateSet { get; set; } = null!;

    public GraphicsColorSet ColorSet { get; set; } = null!;

    public ColorBindingEnum ColorBinding { get; set; } = ColorBindingEnum.kOverallColor;

    public int DepthPriority { get; set; }

    /// <summary>Drawn over the model when true; the stand-in draws every line over the model.</summary>
    public bool BurnThrough { get; set; }

    /// <summary>Set late-bound by the add-in: the line width in pixels.</summary>
    public double LineWeight { get; set; } = 1;

    /// <summary>Set late-bound by the add-in: the scale of the line's pattern (the stand-in draws solid lines).</summary>
    public double LineScale { get; set; } = 1;

    /// <summary>The segments to draw (only while both data sets exist), in model coordinates, with their colours.</summary>
    public IEnumerable<(Vec3 From, Vec3 To, System.Drawing.Color Color)> Segments()
    {
        if (CoordinateSet is not HostGraphicsCoordinateSet coordinates || coordinates.IsDeleted)
        {
            yield break;
        }

        var colors = ColorSet as HostGraphicsColorSet;
        if (colors?.IsDeleted == true)
        {
            colors = null;
        }

        List<Vec3> points = coordinates.Points;
        for (int i = 0; i + 1 < points.Count; i += 2)
        {
            System.Drawing.Color color = colors == null || colors.Colors.Count == 0
                ? System.Drawing.Color.White
                : ColorBinding == ColorBindingEnum.kOverallColor ? colors.Colors[0] : colors.Colors[Math.Min(i / 2, colors.Colors.Count - 1)];
            yield return (points[i], points[i + 1], color);
        }
    }
}

/// <summary>The interaction's coordinate and colour sets, 1-based; data set ids are unique in the collection.</summary>
public class HostGraphicsDataSets : GraphicsDataSets
{
    internal readonly List<HostGraphicsDataSet> Items = new();

    public int Count => Items.Count;

    public GraphicsDataSet this[int Index] => Index >= 1 && Index <= Items.Count
        ? Items[Index - 1]
        : throw HostErrors.InvalidArgument($"Index {Index} is outside 1..{Items.Count}.");

    public GraphicsCoordinateSet CreateCoordinateSet(int DataSetId) => Add(new HostGraphicsCoordinateSet(this, DataSetId));

    public GraphicsColorSet CreateColorSet(int DataSetId) => Add(new HostGraphicsColorSet(this, DataSetId));

    private T Add<T>(T set) where T : HostGraphicsDataSet
    {
        if (Items.Any(existing => existing.Id == set.Id))
        {
            throw HostErrors.InvalidArgument($"A graphics data set with id {set.Id} already exists.");
        }

        Items.Add(set);
        return set;
    }

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
}

public abstract class HostGraphicsDataSet : GraphicsDataSet
{
    private readonly HostGraphicsDataSets m_owner;

    internal HostGraphicsDataSet(HostGraphicsDataSets owner, int id)
    {
        m_owner = owner;
        Id = id;
    }

    public int Id { get; }

    public bool IsDeleted { get; private set; }

    public void Delete()
    {
        IsDeleted = true;
        m_owner.Items.Remove(this);
    }
}

public class HostGraphicsCoordinateSet : HostGraphicsDataSet, GraphicsCoordinateSet
{
    internal readonly List<Vec3> Points = new();

    internal HostGraphicsCoordinateSet(HostGraphicsDataSets owner, int id)
        : base(owner, id)
    {
    }

    public int Count => Points.Count;

    /// <summary>Index is 1-based and may be the next one (appends) or an existing one (replaces).</summary>
    public void Add(int Index, Point Coordinate) => Put(Points, Index, Vec3.Of(Coordinate), "coordinate");

    internal static void Put<T>(List<T> items, int index, T value, string what)
    {
        if (index == items.Count + 1)
        {
            items.Add(value);
        }
        else if (index >= 1 && index <= items.Count)
        {
            items[index - 1] = value;
        }
        else
        {
            throw HostErrors.InvalidArgument($"A {what} index must be 1..{items.Count + 1}; {index} was given.");
        }
    }
}

public class HostGraphicsColorSet : HostGraphicsDataSet, GraphicsColorSet
{
    internal readonly List<System.Drawing.Color> Colors = new();

    internal HostGraphicsColorSet(HostGraphicsDataSets owner, int id)
        : base(owner, id)
    {
    }

    public int Count => Colors.Count;

    public void Add(int Index, byte Red, byte Green, byte Blue) =>
        HostGraphicsCoordinateSet.Put(Colors, Index, System.Drawing.Color.FromArgb(Red, Green, Blue), "colour");
}
