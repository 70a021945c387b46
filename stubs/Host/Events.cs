// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's event sources:
// ApplicationEvents, UserInputEvents and UserInterfaceEvents implement the *_Event interfaces the add-in subscribes
// to; their public Raise* methods are how the stand-in (and tests) fire each event. A handler that throws is
// recorded in HostApplication.HandlerErrors and the other handlers still run, as a COM host would do.
using Inventor;

namespace StandInHost;

/// <summary>Calls each handler of an event in turn and combines the handling codes they return.</summary>
internal static class EventRaiser
{
    public delegate void Call<in THandler>(THandler handler, out HandlingCodeEnum code);

    /// <summary>kEventCanceled wins over kEventHandled, which wins over kEventNotHandled.</summary>
    public static HandlingCodeEnum Raise<THandler>(HostApplication application, THandler? handlers, Call<THandler> call)
        where THandler : Delegate
    {
        HandlingCodeEnum result = HandlingCodeEnum.kEventNotHandled;
        if (handlers == null)
        {
            return result;
        }

        foreach (THandler handler in handlers.GetInvocationList().Cast<THandler>())
        {
            try
            {
                call(handler, out HandlingCodeEnum code);
                if (code == HandlingCodeEnum.kEventCanceled || (code == HandlingCodeEnum.kEventHandled && result != HandlingCodeEnum.kEventCanceled))
                {
                    result = code;
                }
            }
            catch (Exception exception)
            {
                application.RecordHandlerError(handler.Method.Name, exception);
            }
        }

        return result;
    }

    public static void Raise<THandler>(HostApplication application, THandler? handlers, Action<THandler> call)
        where THandler : Delegate
    {
        if (handlers == null)
        {
            return;
        }

        foreach (THandler handler in handlers.GetInvocationList().Cast<THandler>())
        {
            try
            {
                call(handler);
            }
            catch (Exception exception)
            {
                application.RecordHandlerError(handler.Method.Name, exception);
            }
        }
    }

    public static NameValueMap Context(NameValueMap? context) => context ?? new HostNameValueMap();
}

public class HostApplicationEvents : ApplicationEvents
{
    private readonly HostApplication m_application;

    internal HostApplicationEvents(HostApplication application)
    {
        m_application = application;
    }

    public event ApplicationEventsSink_OnNewDocumentEventHandler? OnNewDocument;
    public event ApplicationEventsSink_OnOpenDocumentEventHandler? OnOpenDocument;
    public event ApplicationEventsSink_OnActivateDocumentEventHandler? OnActivateDocument;
    public event ApplicationEventsSink_OnReadyEventHandler? OnReady;
    public event ApplicationEventsSink_OnSaveDocumentEventHandler? OnSaveDocument;
    public event ApplicationEventsSink_OnApplicationOptionChangeEventHandler? OnApplicationOptionChange;
    public event ApplicationEventsSink_OnDocumentChangeEventHandler? OnDocumentChange;

    public HandlingCodeEnum RaiseNewDocument(_Document document, EventTimingEnum timing, NameValueMap? context = null) =>
        EventRaiser.Raise(m_application, OnNewDocument,
            (ApplicationEventsSink_OnNewDocumentEventHandler handler, out HandlingCodeEnum code) =>
                handler(document, timing, EventRaiser.Context(context), out code));

    /// <summary>Before the open the document object is null (it doesn't exist yet); the file name is always given.</summary>
    public HandlingCodeEnum RaiseOpenDocument(_Document document, string fullDocumentName, EventTimingEnum timing, NameValueMap? context = null) =>
        EventRaiser.Raise(m_application, OnOpenDocument,
            (ApplicationEventsSink_OnOpenDocumentEventHandler handler, out HandlingCodeEnum code) =>
                handler(document, fullDocumentName, timing, EventRaiser.Context(context), out code));

    public HandlingCodeEnum RaiseActivateDocument(_Document document, EventTimingEnum timing, NameValueMap? context = null) =>
        EventRaiser.Raise(m_application, OnActivateDocument,
            (ApplicationEventsSink_OnActivateDocumentEventHandler handler, out HandlingCodeEnum code) =>
                handler(document, timing, EventRaiser.Context(context), out code));

    public HandlingCodeEnum RaiseReady(EventTimingEnum timing, NameValueMap? context = null) =>
        EventRaiser.Raise(m_application, OnReady,
            (ApplicationEventsSink_OnReadyEventHandler handler, out HandlingCodeEnum code) =>
                handler(timing, EventRaiser.Context(context), out code));

    public HandlingCodeEnum RaiseSaveDocument(_Document document, EventTimingEnum timing, NameValueMap? context = null) =>
        EventRaiser.Raise(m_application, OnSaveDocument,
            (ApplicationEventsSink_OnSaveDocumentEventHandler handler, out HandlingCodeEnum code) =>
                handler(document, timing, EventRaiser.Context(context), out code));

    public HandlingCodeEnum RaiseApplicationOptionChange(EventTimingEnum timing, NameValueMap? context = null) =>
        EventRaiser.Raise(m_application, OnApplicationOptionChange,
            (ApplicationEventsSink_OnApplicationOptionChangeEventHandler handler, out HandlingCodeEnum code) =>
                handler(timing, EventRaiser.Context(context), out code));

    public HandlingCodeEnum RaiseDocumentChange(_Document document, EventTimingEnum timing, CommandTypesEnum reasons, NameValueMap? context = null) =>
        EventRaiser.Raise(m_application, OnDocumentChange,
            (ApplicationEventsSink_OnDocumentChangeEventHandler handler, out HandlingCodeEnum code) =>
                handler(document, timing, reasons, EventRaiser.Context(context), out code));
}

public class HostUserInputEvents : UserInputEvents
{
    private readonly HostApplication m_application;

    internal HostUserInputEvents(HostApplication application)
    {
        m_application = application;
    }

    public event UserInputEventsSink_OnPreSelectEventHandler? OnPreSelect;
    public event UserInputEventsSink_OnSelectEventHandler? OnSelect;
    public event UserInputEventsSink_OnUnSelectEventHandler? OnUnSelect;

    /// <summary>Returns whether the handlers want the entity highlighted (true unless one of them says no).</summary>
    public bool RaisePreSelect(object entity, Point? modelPosition = null, Point2d? viewPosition = null, View? view = null)
    {
        bool highlight = true;
        EventRaiser.Raise(m_application, OnPreSelect, handler =>
        {
            object preSelect = entity;
            ObjectCollection more = new HostObjectCollection();
            // Whatever the handler leaves in preSelect and more is dropped, so only entity counts
            // as pre-selected. In the host, a handler can swap the entity or add more entities
            // through these two arguments. The selection device is always the enum's default, and
            // view stays null unless the caller passes one.
            handler(ref preSelect, out bool doHighlight, ref more, default, modelPosition ?? new HostPoint(), viewPosition ?? new HostPoint2d(), view!);
            highlight &= doHighlight;
        });
        return highlight;
    }

    public void RaiseSelect(ObjectsEnumerator justSelected, Point? modelPosition = null, Point2d? viewPosition = null, View? view = null) =>
        EventRaiser.Raise(m_application, OnSelect, handler =>
        {
            // Entities a handler adds to more are dropped here, whereas the host adds them to the
            // selection. As in RaisePreSelect, the device is fixed to its default and view may be
            // null.
            ObjectCollection more = new HostObjectCollection();
            handler(justSelected, ref more, default, modelPosition ?? new HostPoint(), viewPosition ?? new HostPoint2d(), view!);
        });

    public void RaiseUnSelect(ObjectsEnumerator justUnselected, Point? modelPosition = null, Point2d? viewPosition = null, View? view = null) =>
        EventRaiser.Raise(m_application, OnUnSelect, handler =>
            handler(justUnselected, default, modelPosition ?? new HostPoint(), viewPosition ?? new HostPoint2d(), view!));
}

public class HostUserInterfaceEvents : UserInterfaceEvents
{
    private readonly HostApplication m_application;

    internal HostUserInterfaceEvents(HostApplication application)
    {
        m_application = application;
    }

    public event UserInterfaceEventsSink_OnEnvironmentChangeEventHandler? OnEnvironmentChange;
    public event UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler? OnResetRibbonInterface;

    public HandlingCodeEnum RaiseEnvironmentChange(Inventor.Environment environment, EnvironmentStateEnum state, EventTimingEnum timing, NameValueMap? context = null) =>
        EventRaiser.Raise(m_application, OnEnvironmentChange,
            (UserInterfaceEventsSink_OnEnvironmentChangeEventHandler handler, out HandlingCodeEnum code) =>
                handler(environment, state, timing, EventRaiser.Context(context), out code));

    public void RaiseResetRibbonInterface(NameValueMap? context = null) =>
        EventRaiser.Raise(m_application, OnResetRibbonInterface, handler => handler(EventRaiser.Context(context)));
}

/// <summary>An environment (the UI mode for a document kind). The declarations give Environment no members.</summary>
public class HostEnvironment : Inventor.Environment
{
    internal HostEnvironment(string internalName, string displayName)
    {
        InternalName = internalName;
        DisplayName = displayName;
    }

    public string InternalName { get; }

    public string DisplayName { get; }

    public override string ToString() => InternalName;
}
