// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's UserInterfaceManager:
// the ribbon model (Ribbons, RibbonTabs, RibbonPanels, CommandControls with buttons and split buttons), the
// environments and UserInterfaceEvents, and DockableWindows, which host the add-in's control in a real Form (or, when
// the main window offers a dock site, in a container docked inside the main window).
using System.Collections;
using Inventor;

namespace StandInHost;

public class HostUserInterfaceManager : UserInterfaceManager
{
    private readonly HostApplication m_application;

    internal HostUserInterfaceManager(HostApplication application)
    {
        m_application = application;
        Events = new HostUserInterfaceEvents(application);
        Windows = new HostDockableWindows(application);
        AllRibbons = new HostRibbons(this);

        // The host's ribbons (one per environment) with the native tabs the add-in looks for.
        foreach (string name in new[] { "ZeroDoc", "Part", "Assembly", "Drawing", "Presentation" })
        {
            HostRibbon ribbon = AllRibbons.AddRibbon(name);
            Environments.Add(new HostEnvironment("StandIn." + name + "Environment", name));
            ribbon.Tabs.AddHostTab("id_TabTools", "Tools");
        }

        AllRibbons.Find("Part")!.Tabs.AddHostTab("id_TabModel", "3D Model");
        AllRibbons.Find("Part")!.Tabs.AddHostTab("id_TabSheetMetal", "Sheet Metal");
        AllRibbons.Find("Assembly")!.Tabs.AddHostTab("id_TabAssemble", "Assemble");
        AllRibbons.Find("Drawing")!.Tabs.AddHostTab("id_TabPlaceViews", "Place Views");
        ActiveEnvironment = Environments[0];
    }

    public HostUserInterfaceEvents Events { get; }

    public UserInterfaceEvents UserInterfaceEvents => Events;

    public HostRibbons AllRibbons { get; }

    public Ribbons Ribbons => AllRibbons;

    public HostDockableWindows Windows { get; }

    public DockableWindows DockableWindows => Windows;

    /// <summary>One environment per ribbon: ZeroDoc, Part, Assembly, Drawing, Presentation.</summary>
    public List<HostEnvironment> Environments { get; } = new();

    public HostEnvironment ActiveEnvironment { get; private set; }

    /// <summary>The ribbon of the active environment.</summary>
    public HostRibbon ActiveRibbon => AllRibbons.Find(ActiveEnvironment.DisplayName)!;

    /// <summary>Raised after any tab, panel or control is added or deleted, so a ribbon view can rebuild.</summary>
    public event EventHandler? RibbonChanged;

    internal void OnRibbonChanged() => RibbonChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>Switches to the environment of a ribbon ("ZeroDoc", "Part", ...) and raises OnEnvironmentChange.</summary>
    public void ActivateEnvironment(string ribbonName)
    {
        HostEnvironment environment = Environments.FirstOrDefault(e => e.DisplayName == ribbonName)
            ?? throw HostErrors.InvalidArgument($"No environment for ribbon '{ribbonName}'.");
        if (ReferenceEquals(environment, ActiveEnvironment))
        {
            return;
        }

        HostEnvironment previous = ActiveEnvironment;
        // The declarations name only kActivateEnvironmentState; the terminate call follows once they name it too.
        if (Enum.TryParse("kTerminateEnvironmentState", out EnvironmentStateEnum terminate))
        {
            Events.RaiseEnvironmentChange(previous, terminate, EventTimingEnum.kAfter);
        }

        Events.RaiseEnvironmentChange(environment, EnvironmentStateEnum.kActivateEnvironmentState, EventTimingEnum.kBefore);
        ActiveEnvironment = environment;
        ActiveEnvironmentChanged?.Invoke(this, EventArgs.Empty);
        Events.RaiseEnvironmentChange(environment, EnvironmentStateEnum.kActivateEnvironmentState, EventTimingEnum.kAfter);
    }

    /// <summary>Raised when the active environment has changed (before the add-ins hear kAfter), so the ribbon view can switch.</summary>
    public event EventHandler? ActiveEnvironmentChanged;

    /// <summary>Raises OnResetRibbonInterface, as the host does when the user resets the ribbon.</summary>
    public void ResetRibbonInterface() => Events.RaiseResetRibbonInterface();

    internal void RemoveControlsOf(ControlDefinition definition)
    {
        foreach (HostRibbon ribbon in AllRibbons.Items.Cast<HostRibbon>())
        {
            foreach (HostRibbonTab tab in ribbon.Tabs.Items)
            {
                foreach (HostRibbonPanel panel in tab.Panels.Items)
                {
                    panel.Controls.RemoveControlsOf(definition);
                }
            }
        }
    }
}

public class HostRibbons : HostList<Ribbon>, Ribbons
{
    private readonly HostUserInterfaceManager m_manager;

    internal HostRibbons(HostUserInterfaceManager manager)
    {
        m_manager = manager;
    }

    /// <summary>By name ("ZeroDoc", "Part", "Assembly", "Drawing", "Presentation"); throws for any other.</summary>
    public Ribbon this[object Index] => HostErrors.Find(Items, Index, ribbon => ((HostRibbon)ribbon).InternalName, "Ribbons");

    public HostRibbon? Find(string name) => Items.Cast<HostRibbon>().FirstOrDefault(ribbon => ribbon.InternalName == name);

    internal HostRibbon AddRibbon(string name)
    {
        var ribbon = new HostRibbon(m_manager, name);
        Items.Add(ribbon);
        return ribbon;
    }
}

public class HostRibbon : Ribbon
{
    internal HostRibbon(HostUserInterfaceManager manager, string internalName)
    {
        InternalName = internalName;
        Tabs = new HostRibbonTabs(manager);
    }

    public string InternalName { get; }

    public HostRibbonTabs Tabs { get; }

    public RibbonTabs RibbonTabs => Tabs;
}

/// <summary>Inserts into an ordered list before or after a named item (at the end when no target is given).</summary>
internal static class Placement
{
    public static void Insert<T>(List<T> items, T item, Func<T, string> name, string? target, bool before)
    {
        if (string.IsNullOrEmpty(target))
        {
            items.Add(item);
            return;
        }

        int index = items.FindIndex(existing => string.Equals(name(existing), target, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            throw HostErrors.InvalidArgument($"No item named '{target}' to place next to.");
        }

        items.Insert(before ? index : index + 1, item);
    }

    public static void EnsureUnique<T>(IEnumerable<T> items, Func<T, string> name, string internalName, string what)
    {
        if (items.Any(existing => string.Equals(name(existing), internalName, StringComparison.OrdinalIgnoreCase)))
        {
            throw HostErrors.InvalidArgument($"A {what} named '{internalName}' already exists.");
        }
    }
}

public class HostRibbonTabs : RibbonTabs
{
    private readonly HostUserInterfaceManager m_manager;
    internal readonly List<HostRibbonTab> Items = new();

    internal HostRibbonTabs(HostUserInterfaceManager manager)
    {
        m_manager = manager;
    }

    public int Count => Items.Count;

    public RibbonTab this[object Index] => HostErrors.Find(Items, Index, tab => tab.InternalName, "RibbonTabs");

    public RibbonTab Add(string DisplayName, string InternalName, string ClientId, string TargetTabInternalName = "",
        bool InsertBeforeTargetTab = false, bool Contextual = false)
    {
        Placement.EnsureUnique(Items, tab => tab.InternalName, InternalName, "ribbon tab");
        var tab = new HostRibbonTab(m_manager, this, DisplayName, InternalName, ClientId);
        Placement.Insert(Items, tab, t => t.InternalName, TargetTabInternalName, InsertBeforeTargetTab);
        m_manager.OnRibbonChanged();
        return tab;
    }

    internal void AddHostTab(string internalName, string displayName) => Add(displayName, internalName, "StandInHost");

    internal void Remove(HostRibbonTab tab)
    {
        Items.Remove(tab);
        m_manager.OnRibbonChanged();
    }

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
}

public class HostRibbonTab : RibbonTab
{
    private readonly HostRibbonTabs m_owner;

    internal HostRibbonTab(HostUserInterfaceManager manager, HostRibbonTabs owner, string displayName, string internalName, string clientId)
    {
        m_owner = owner;
        DisplayName = displayName;
        InternalName = internalName;
        ClientId = clientId;
        Panels = new HostRibbonPanels(manager);
    }

    public string DisplayName { get; set; }
    public string InternalName { get; }
    public string ClientId { get; }
    public bool Visible { get; set; } = true;
    public HostRibbonPanels Panels { get; }
    public RibbonPanels RibbonPanels => Panels;

    public void Delete() => m_owner.Remove(this);

    public override string ToString() => InternalName;
}

public class HostRibbonPanels : RibbonPanels
{
    private readonly HostUserInterfaceManager m_manager;
    internal readonly List<HostRibbonPanel> Items = new();

    internal HostRibbonPanels(HostUserInterfaceManager manager)
    {
        m_manager = manager;
    }

    public int Count => Items.Count;

    public RibbonPanel this[object Index] => HostErrors.Find(Items, Index, panel => panel.InternalName, "RibbonPanels");

    public RibbonPanel Add(string DisplayName, string InternalName, string ClientId, string TargetPanelInternalName = "", bool InsertBeforeTargetPanel = false)
    {
        Placement.EnsureUnique(Items, panel => panel.InternalName, InternalName, "ribbon panel");
        var panel = new HostRibbonPanel(m_manager, this, DisplayName, InternalName, ClientId);
        Placement.Insert(Items, panel, p => p.InternalName, TargetPanelInternalName, InsertBeforeTargetPanel);
        m_manager.OnRibbonChanged();
        return panel;
    }

    internal void Remove(HostRibbonPanel panel)
    {
        Items.Remove(panel);
        m_manager.OnRibbonChanged();
    }

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
}

public class HostRibbonPanel : RibbonPanel
{
    private readonly HostRibbonPanels m_owner;

    internal HostRibbonPanel(HostUserInterfaceManager manager, HostRibbonPanels owner, string displayName, string internalName, string clientId)
    {
        m_owner = owner;
        DisplayName = displayName;
        InternalName = internalName;
        ClientId = clientId;
        Controls = new HostCommandControls(manager);
    }

    public string DisplayName { get; set; }
    public string InternalName { get; }
    public string ClientId { get; }
    public HostCommandControls Controls { get; }
    public CommandControls CommandControls => Controls;

    public void Delete() => m_owner.Remove(this);

    public override string ToString() => InternalName;
}

public class HostCommandControls : CommandControls
{
    private readonly HostUserInterfaceManager m_manager;
    internal readonly List<HostCommandControl> Items = new();

    internal HostCommandControls(HostUserInterfaceManager manager)
    {
        m_manager = manager;
    }

    public int Count => Items.Count;

    public CommandControl this[object Index] => HostErrors.Find(Items, Index, control => control.InternalName, "CommandControls");

    public CommandControl AddButton(ButtonDefinition ButtonDefinition, bool UseLargeIcon = false, bool ShowText = true,
        string TargetControlInternalName = "", bool InsertBeforeTargetControl = false)
    {
        if (ButtonDefinition == null)
        {
            throw HostErrors.InvalidArgument("AddButton needs a button definition.");
        }

        var control = new HostCommandControl(m_manager, this, "Button", ButtonDefinition, UseLargeIcon, ShowText);
        return Insert(control, TargetControlInternalName, InsertBeforeTargetControl);
    }

    /// <summary>A split button showing the most recently used of its buttons (the first one to begin with).</summary>
    public CommandControl AddSplitButtonMRU(ObjectCollection ButtonDefinitions, bool UseLargeIcon = false, bool ShowText = true,
        string TargetControlInternalName = "", bool InsertBeforeTargetControl = false) =>
        AddSplit("SplitButtonMRU", ButtonDefinitions, UseLargeIcon, ShowText, TargetControlInternalName, InsertBeforeTargetControl);

    private CommandControl AddSplit(string kind, ObjectCollection definitions, bool useLargeIcon, bool showText, string target, bool before)
    {
        List<ButtonDefinition> buttons = definitions.Cast<object>().OfType<ButtonDefinition>().ToList();
        if (buttons.Count == 0)
        {
            throw HostErrors.InvalidArgument("A split button needs at least one button definition.");
        }

        var control = new HostCommandControl(m_manager, this, kind, buttons[0], useLargeIcon, showText);
        foreach (ButtonDefinition button in buttons)
        {
            control.Children.AddButton(button, useLargeIcon, showText);
        }

        return Insert(control, target, before);
    }

    private CommandControl Insert(HostCommandControl control, string? target, bool before)
    {
        Placement.Insert(Items, control, c => c.InternalName, target, before);
        m_manager.OnRibbonChanged();
        return control;
    }

    internal void Remove(HostCommandControl control)
    {
        Items.Remove(control);
        m_manager.OnRibbonChanged();
    }

    internal void RemoveControlsOf(ControlDefinition definition)
    {
        foreach (HostCommandControl control in Items.ToList())
        {
            control.Children.RemoveControlsOf(definition);
            if (ReferenceEquals(control.ControlDefinition, definition))
            {
                if (control.Kind == "Button" || control.Children.Count == 0)
                {
                    Remove(control);
                }
                else
                {
                    control.UseFirstChild();
                }
            }
        }
    }

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
}

public class HostCommandControl : CommandControl
{
    private readonly HostCommandControls m_owner;
    private ControlDefinition m_definition;

    internal HostCommandControl(HostUserInterfaceManager manager, HostCommandControls owner, string kind,
        ControlDefinition definition, bool useLargeIcon, bool showText)
    {
        m_owner = owner;
        Kind = kind;
        m_definition = definition;
        DisplayedControl = definition;
        UseLargeIcon = useLargeIcon;
        ShowText = showText;
        Children = new HostCommandControls(manager);
    }

    /// <summary>"Button" or "SplitButtonMRU".</summary>
    public string Kind { get; }

    /// <summary>The definition's internal name (for a split button, its first button's).</summary>
    public string InternalName => m_definition.InternalName;

    public string DisplayName => (m_definition as HostButtonDefinition)?.DisplayName ?? InternalName;

    public ControlDefinition ControlDefinition => m_definition;

    /// <summary>The button a split button shows on its face (the last one run, for an MRU split button).</summary>
    public ControlDefinition DisplayedControl { get; private set; }

    public HostCommandControls Children { get; }

    public CommandControls ChildControls => Children;

    public bool UseLargeIcon { get; set; }

    public bool ShowText { get; set; }

    public void Delete() => m_owner.Remove(this);

    /// <summary>A click on the control (or on one of a split button's buttons): runs it when enabled.</summary>
    public bool Click(HostButtonDefinition? child = null)
    {
        HostButtonDefinition button = child ?? (HostButtonDefinition)DisplayedControl;
        if (Kind == "SplitButtonMRU" && child != null)
        {
            DisplayedControl = child;
        }

        return button.Click();
    }

    internal void UseFirstChild()
    {
        m_definition = Children.Items[0].ControlDefinition;
        DisplayedControl = m_definition;
    }

    public override string ToString() => Kind + " " + InternalName;
}

public class HostDockableWindows : DockableWindows
{
    private readonly HostApplication m_application;
    internal readonly List<HostDockableWindow> Items = new();

    internal HostDockableWindows(HostApplication application)
    {
        m_application = application;
    }

    public int Count => Items.Count;

    /// <summary>By internal name or 1-based number; throws when there is none, as the host does.</summary>
    public DockableWindow this[object Index] => HostErrors.Find(Items, Index, window => window.InternalName, "DockableWindows");

    /// <summary>
    /// Set by the main window: makes the container a dockable window's child is hosted in, already placed inside
    /// the main window. While it is null (no main window, e.g. in tests) each window gets a floating Form.
    /// </summary>
    public Func<HostDockableWindow, System.Windows.Forms.Control>? DockSite { get; set; }

    public DockableWindow Add(string ClientId, string InternalName, string Title)
    {
        Placement.EnsureUnique(Items, window => window.InternalName, InternalName, "dockable window");
        var window = new HostDockableWindow(m_application, ClientId, InternalName, Title);
        Items.Add(window);
        return window;
    }

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
}

/// <summary>
/// A dockable window: the child control whose handle AddChild receives is put in a container made when the first
/// child arrives: a real Form, or the main window's docked container when DockableWindows.DockSite is set. Visible
/// shows or hides that container. A user's close hides it and sets UserClosed.
/// </summary>
public class HostDockableWindow : DockableWindow
{
    private readonly HostApplication m_application;
    private System.Windows.Forms.Control? m_container;
    private string m_title;
    private string m_caption = string.Empty;
    private bool m_visible = true;
    private System.Drawing.Size m_size = new(320, 600);
    private System.Drawing.Size m_minimumSize;

    internal HostDockableWindow(HostApplication application, string clientId, string internalName, string title)
    {
        m_application = application;
        ClientId = clientId;
        InternalName = internalName;
        m_title = title;
    }

    public string ClientId { get; }

    public string InternalName { get; }

    /// <summary>The floating Form the child is hosted in; null until AddChild, and null while docked in the main window.</summary>
    public System.Windows.Forms.Form? Form => m_container as System.Windows.Forms.Form;

    /// <summary>The Form or docked container the child is hosted in; null until AddChild.</summary>
    public System.Windows.Forms.Control? Container => m_container;

    /// <summary>The hosted child control; null until AddChild.</summary>
    public System.Windows.Forms.Control? Child { get; private set; }

    /// <summary>The caption shown (Caption, else Title).</summary>
    public string Text => string.IsNullOrEmpty(m_caption) ? m_title : m_caption;

    public string Title
    {
        get => m_title;
        set
        {
            m_title = value ?? string.Empty;
            UpdateText();
        }
    }

    public string Caption
    {
        get => m_caption;
        set
        {
            m_caption = value ?? string.Empty;
            UpdateText();
        }
    }

    public DockingStateEnum DockingState { get; set; }

    public bool IsCustomized { get; set; }

    public bool UserClosed { get; private set; }

    /// <summary>A floating form answers for itself; a docked container answers with the state last set (its parent may be hidden).</summary>
    public bool Visible
    {
        get => m_container is System.Windows.Forms.Form form ? form.Visible : m_visible;
        set
        {
            m_visible = value;
            if (value)
            {
                UserClosed = false;
            }

            ShowContainer(value);
        }
    }

    public int Left => m_container?.Left ?? 0;

    public int Top => m_container?.Top ?? 0;

    public int Width
    {
        get => m_container?.Width ?? m_size.Width;
        set
        {
            m_size.Width = value;
            if (m_container != null)
            {
                m_container.Width = value;
            }
        }
    }

    public int Height
    {
        get => m_container?.Height ?? m_size.Height;
        set
        {
            m_size.Height = value;
            if (m_container != null && m_container is System.Windows.Forms.Form)
            {
                m_container.Height = value;
            }
        }
    }

    /// <summary>Note the order: height first, then width.</summary>
    public void SetMinimumSize(int Height, int Width)
    {
        m_minimumSize = new System.Drawing.Size(Width, Height);
        if (m_container is System.Windows.Forms.Form form)
        {
            form.MinimumSize = m_minimumSize;
        }
        else if (m_container != null && m_container.Width < Width)
        {
            m_container.Width = Width;
        }
    }

    /// <summary>Raised when the container is shown or hidden, or the caption changes, so the main window can lay out.</summary>
    public event EventHandler? StateChanged;

    /// <summary>Hosts the control with this window handle (a control of this process) in the window's container.</summary>
    public void AddChild(IntPtr HWND)
    {
        System.Windows.Forms.Control child = System.Windows.Forms.Control.FromHandle(HWND)
            ?? throw HostErrors.InvalidArgument($"No control of this process has the handle {HWND}.");
        EnsureContainer();
        if (Child != null && !ReferenceEquals(Child, child))
        {
            m_container!.Controls.Remove(Child);
        }

        Child = child;
        child.Dock = System.Windows.Forms.DockStyle.Fill;
        if (!m_container!.Controls.Contains(child))
        {
            m_container.Controls.Add(child);
            child.BringToFront();
        }

        ShowContainer(m_visible);
    }

    /// <summary>Acts as the user's click on the window's close box.</summary>
    public void CloseByUser()
    {
        m_visible = false;
        ShowContainer(false);
        UserClosed = true;
    }

    private void ShowContainer(bool show)
    {
        if (m_container is System.Windows.Forms.Form form)
        {
            if (show && !form.Visible)
            {
                form.Show();
            }
            else if (!show && form.Visible)
            {
                form.Hide();
            }
        }
        else if (m_container != null)
        {
            m_container.Visible = show;
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void EnsureContainer()
    {
        if (m_container != null)
        {
            return;
        }

        if (m_application.UserInterface.Windows.DockSite is { } dockSite)
        {
            m_container = dockSite(this);
            m_container.Width = Math.Max(m_size.Width, m_minimumSize.Width);
            UpdateText();
            return;
        }

        var form = new System.Windows.Forms.Form
        {
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow,
            ShowInTaskbar = false,
            StartPosition = System.Windows.Forms.FormStartPosition.Manual,
            Size = m_size,
            MinimumSize = m_minimumSize,
            Owner = m_application.MainWindow,
        };
        form.FormClosing += (_, e) =>
        {
            if (e.CloseReason == System.Windows.Forms.CloseReason.UserClosing)
            {
                e.Cancel = true;
                CloseByUser();
            }
        };
        m_container = form;
        UpdateText();
    }

    private void UpdateText()
    {
        if (m_container != null)
        {
            m_container.Text = Text;
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
