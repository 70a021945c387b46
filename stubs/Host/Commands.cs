// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's CommandManager, its
// ControlDefinitions and ButtonDefinitions (Execute raises OnExecute, as a click on the button does), picking (in the
// view or the browser, or answered by PickHandler), the
// UserInputEvents source, and the interaction events of interactive commands (Interaction.cs).
using System.Collections;
using Inventor;

namespace StandInHost;

public class HostCommandManager : CommandManager
{
    private readonly HostApplication m_application;

    internal HostCommandManager(HostApplication application)
    {
        m_application = application;
        Definitions = new HostControlDefinitions(application);
        InputEvents = new HostUserInputEvents(application);

        // Host commands the add-in executes by name.
        Definitions.AddHostDefinition("AppiPropertiesWrapperCmd", "iProperties", "Shows the iProperties of the selection or document.");
    }

    public HostControlDefinitions Definitions { get; }

    public ControlDefinitions ControlDefinitions => Definitions;

    public HostUserInputEvents InputEvents { get; }

    public UserInputEvents UserInputEvents => InputEvents;

    /// <summary>New interaction events for an interactive command (see Interaction.cs); they do nothing until started.</summary>
    public InteractionEvents CreateInteractionEvents() => new HostInteractionEvents(m_application);

    /// <summary>The interaction events started and not yet stopped (one at a time), or null.</summary>
    public HostInteractionEvents? ActiveInteraction { get; internal set; }

    /// <summary>
    /// Answers Pick(filter, prompt) instead of the user: return the picked entity, or null when the user cancels.
    /// </summary>
    public Func<SelectionFilterEnum, string, object?>? PickHandler { get; set; }

    /// <summary>
    /// Waits for a pick: PickHandler's answer when set; otherwise, while the main window is shown, a click in the
    /// view (the component under the cursor, as the ray cast finds it) or a selection in the browser (the document's
    /// SelectSet), and null on Esc or StopActiveCommand. With neither, the pick is cancelled at once.
    /// </summary>
    public object Pick(SelectionFilterEnum SelectionFilter, string Prompt)
    {
        m_application.StatusBarText = Prompt;
        try
        {
            return PickHandler != null ? PickHandler(SelectionFilter, Prompt)! : PickInWindow(SelectionFilter, Prompt)!;
        }
        finally
        {
            m_application.StatusBarText = string.Empty;
        }
    }

    private object? PickInWindow(SelectionFilterEnum filter, string prompt)
    {
        System.Windows.Forms.Form? window = m_application.MainWindow;
        if (window == null || !window.Visible || m_application.Documents.Active is not HostDocument document)
        {
            return null;
        }

        object? picked = null;
        bool stopped = false;
        HostSelectSet selectSet = document.SelectionSet;
        EventHandler selected = (_, _) => picked ??= selectSet.Cast<object>().FirstOrDefault(item => Passes(filter, item));
        EventHandler stop = (_, _) => stopped = true;
        var interaction = new HostInteractionEvents(m_application) { StatusBarText = prompt };
        interaction.OnTerminate += () => stopped = true;
        interaction.Mouse.OnMouseClick += (button, shiftKeys, modelPosition, viewPosition, view) =>
        {
            if (button == MouseButtonEnum.kLeftMouseButton && document is HostAssemblyDocument assembly && view is HostView hostView)
            {
                picked ??= ComponentAt(assembly, hostView, modelPosition);
            }
        };

        selectSet.Changed += selected;
        ActiveCommandStopped += stop;
        interaction.Start();
        try
        {
            while (picked == null && !stopped && !window.IsDisposed && window.Visible)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(15);
            }
        }
        finally
        {
            interaction.Stop();
            ActiveCommandStopped -= stop;
            selectSet.Changed -= selected;
        }

        return stopped ? null : picked;
    }

    private static bool Passes(SelectionFilterEnum filter, object item) =>
        filter != SelectionFilterEnum.kAssemblyOccurrenceFilter || item is ComponentOccurrence;

    /// <summary>The first-level component whose part the view's line of sight through the click meets first.</summary>
    private static ComponentOccurrence? ComponentAt(HostAssemblyDocument assembly, HostView view, Point modelPosition)
    {
        Camera camera = view.Camera;
        Vector direction = camera.Perspective ? camera.Eye.VectorTo(modelPosition) : camera.Eye.VectorTo(camera.Target);
        assembly.Definition.FindUsingRay(modelPosition, direction.AsUnitVector(), 0, out ObjectsEnumerator found, out _, FindFirstOnly: true);
        if (found.Count == 0 || found[1] is not HostFaceProxy face)
        {
            return null;
        }

        ComponentOccurrence occurrence = face.Occurrence;
        while (occurrence.ParentOccurrence is { } parent)
        {
            occurrence = parent;
        }

        return occurrence;
    }

    /// <summary>Raised by StopActiveCommand; a running interactive command (Pick, interaction events) ends on it.</summary>
    public event EventHandler? ActiveCommandStopped;

    public void StopActiveCommand()
    {
        ActiveCommandStopped?.Invoke(this, EventArgs.Empty);
        ActiveInteraction?.Terminate();
    }
}

public class HostControlDefinitions : ControlDefinitions
{
    private readonly HostApplication m_application;
    private readonly List<ControlDefinition> m_definitions = new();

    internal HostControlDefinitions(HostApplication application)
    {
        m_application = application;
    }

    public int Count => m_definitions.Count;

    /// <summary>By internal name, or 1-based number; throws when missing, like the host.</summary>
    public ControlDefinition this[object Index] =>
        HostErrors.Find(m_definitions, Index, definition => definition.InternalName, "ControlDefinitions");

    public bool Contains(string internalName) =>
        m_definitions.Any(definition => string.Equals(definition.InternalName, internalName, StringComparison.OrdinalIgnoreCase));

    public ButtonDefinition AddButtonDefinition(string DisplayName, string InternalName, CommandTypesEnum Classification,
        object ClientId = null!, string DescriptionText = "", string ToolTipText = "", object StandardIcon = null!,
        object LargeIcon = null!, ButtonDisplayEnum ButtonDisplay = ButtonDisplayEnum.kDisplayTextInLearningMode)
    {
        if (string.IsNullOrWhiteSpace(InternalName))
        {
            throw HostErrors.InvalidArgument("A control definition needs an internal name.");
        }

        if (Contains(InternalName))
        {
            throw HostErrors.InvalidArgument($"A control definition named '{InternalName}' already exists.");
        }

        var definition = new HostButtonDefinition(m_application, DisplayName, InternalName, Classification,
            HostErrors.IsMissing(ClientId) ? string.Empty : ClientId.ToString(), DescriptionText, ToolTipText,
            StandardIcon as stdole.IPictureDisp, LargeIcon as stdole.IPictureDisp, ButtonDisplay);
        m_definitions.Add(definition);
        return definition;
    }

    internal HostButtonDefinition AddHostDefinition(string internalName, string displayName, string description)
    {
        return (HostButtonDefinition)AddButtonDefinition(displayName, internalName, CommandTypesEnum.kQueryOnlyCmdType,
            "StandInHost", description, description);
    }

    internal void Remove(ControlDefinition definition) => m_definitions.Remove(definition);

    public IEnumerator GetEnumerator() => m_definitions.ToList().GetEnumerator();
}

public class HostButtonDefinition : ButtonDefinition
{
    private readonly HostApplication m_application;
    private bool m_enabled = true;
    private bool m_pressed;

    internal HostButtonDefinition(HostApplication application, string displayName, string internalName,
        CommandTypesEnum classification, string clientId, string descriptionText, string toolTipText,
        stdole.IPictureDisp? standardIcon, stdole.IPictureDisp? largeIcon, ButtonDisplayEnum buttonDisplay)
    {
        m_application = application;
        DisplayName = displayName;
        InternalName = internalName;
        Classification = classification;
        ClientId = clientId;
        DescriptionText = descriptionText;
        ToolTipText = toolTipText;
        StandardIcon = standardIcon!;
        LargeIcon = largeIcon!;
        ButtonDisplay = buttonDisplay;
    }

    public event ButtonDefinitionSink_OnExecuteEventHandler? OnExecute;

    public string DisplayName { get; set; }
    public string InternalName { get; }
    public CommandTypesEnum Classification { get; }
    public string ClientId { get; }
    public string DescriptionText { get; set; }
    public string ToolTipText { get; set; }
    public ButtonDisplayEnum ButtonDisplay { get; set; }
    public stdole.IPictureDisp StandardIcon { get; set; }
    public stdole.IPictureDisp LargeIcon { get; set; }

    public bool IsDeleted { get; private set; }

    public bool Enabled
    {
        get => m_enabled;
        set => Change(ref m_enabled, value);
    }

    public bool Pressed
    {
        get => m_pressed;
        set => Change(ref m_pressed, value);
    }

    /// <summary>Raised when Enabled, Pressed, a text or an icon changes, so a ribbon view can redraw.</summary>
    public event EventHandler? Changed;

    /// <summary>Runs the command: raises OnExecute, whether or not the button is enabled (the ribbon checks that).</summary>
    public void Execute()
    {
        if (IsDeleted)
        {
            throw HostErrors.Failed($"Control definition '{InternalName}' was deleted.");
        }

        var context = new HostNameValueMap();
        EventRaiser.Raise(m_application, OnExecute, handler => handler(context));
    }

    /// <summary>A click on the ribbon: runs the command only when it is enabled.</summary>
    public bool Click()
    {
        if (!Enabled)
        {
            return false;
        }

        Execute();
        return true;
    }

    /// <summary>Removes the definition and every ribbon control that shows it.</summary>
    public void Delete()
    {
        if (IsDeleted)
        {
            return;
        }

        IsDeleted = true;
        m_application.Commands.Definitions.Remove(this);
        m_application.UserInterface.RemoveControlsOf(this);
    }

    public void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    private void Change(ref bool field, bool value)
    {
        if (field != value)
        {
            field = value;
            RaiseChanged();
        }
    }

    public override string ToString() => InternalName;
}
