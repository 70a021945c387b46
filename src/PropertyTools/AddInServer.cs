/*
 * Connects the add-in to Inventor's application, user-interface and user-input events, turns those
 * events into property-panel refreshes, ribbon rebuilds and module button-state updates, and
 * undoes all of it on Deactivate. Open, new and activate events go through RequestPanelRefresh.
 * That method acts only on kAfter timing, repaints buttons when the theme is applied, asks the
 * panel manager to refresh, and restarts a timer whose tick later updates module buttons. Save and
 * document-change events go through QueueDocumentActivityRefresh instead, which counts them and
 * restarts a second timer so that a burst of events is merged. A nesting counter lets callers
 * pause document-change handling through disposable handles, and a polled background task can
 * switch feature access off and rebuild the ribbon without the feature buttons.
 */
namespace PropertyTools
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using global::System.Windows.Forms;
    using System.Threading.Tasks;
    using System.Xml;
    using global::PropertyTools.Commands;
    using global::PropertyTools.Configuration;
    using global::PropertyTools.Modules;
    using global::PropertyTools.UI;
    using global::PropertyTools.Utilities;
    using Inventor;

    [Guid("FF39A4D0-5E2D-4DC0-8032-97D5CF0B6D69")]
    public partial class AddInServer : ApplicationAddInServer
    {
        /// <summary>
        /// Source of the application-level COM events; it is kept so that Deactivate can remove
        /// each handler from this same object before clearing it.
        /// </summary>
        private ApplicationEvents m_applicationEvents;
        /// <summary>
        /// Each handler delegate is stored in a field because ComAwareEventInfo removal needs the
        /// instance that was added; Deactivate sets each one to null after removing it.
        /// </summary>
        private ApplicationEventsSink_OnActivateDocumentEventHandler m_activateDocumentHandler;
        /// <summary>
        /// Sink that feeds OnDocumentChangeFromSink. It is released by disposing it, and its Pause
        /// result is what SuppressDocumentChangeEvents holds.
        /// </summary>
        private DocumentChangeEventSink m_documentChangeSink;
        /// <summary>
        /// Nesting depth of SuppressDocumentChangeEvents handles. While it is above zero,
        /// OnDocumentChangeFromSink drops every event, and only the step from 0 to 1 pauses the
        /// sink.
        /// </summary>
        private int m_documentChangeSuppressionCount;
        private ApplicationEventsSink_OnApplicationOptionChangeEventHandler m_applicationOptionChangeHandler;
        private ApplicationEventsSink_OnNewDocumentEventHandler m_newDocumentHandler;
        private ApplicationEventsSink_OnOpenDocumentEventHandler m_openDocumentHandler;
        private ApplicationEventsSink_OnReadyEventHandler m_readyHandler;
        private ApplicationEventsSink_OnSaveDocumentEventHandler m_saveDocumentHandler;
        private UserInterfaceEvents m_uiEvents;
        private UserInterfaceEventsSink_OnEnvironmentChangeEventHandler m_environmentChangeHandler;
        private UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler m_resetRibbonHandler;
        private UserInputEvents m_userInputEvents;
        private UserInputEventsSink_OnSelectEventHandler m_userSelectHandler;
        private UserInputEventsSink_OnPreSelectEventHandler m_userPreSelectHandler;
        private UserInputEventsSink_OnUnSelectEventHandler m_userUnSelectHandler;
        /// <summary>
        /// Last entity pre-selected while a drawing was active. It is passed to the panel manager
        /// together with the actual selection and is cleared on any unselect.
        /// </summary>
        private object m_lastDrawingPreselectEntity;

        // Command buttons
        private AboutButton m_aboutButton;
        private DonationButton m_donationButton;
        private ConfigurationButton m_configurationButton;
        /// <summary>
        /// Owns the dockable property panel. Every use in this class is null-conditional, so
        /// handlers do nothing with it once Deactivate has cleared it.
        /// </summary>
        private PropertyPanelManager m_propertyPanelManager;
        /// <summary>
        /// Supplies the loaded modules and their ribbon buttons. ModuleButtons feeds ribbon
        /// creation, and the button states follow whichever document is passed to
        /// UpdateButtonStates.
        /// </summary>
        private ModuleLoader m_moduleLoader;
        private HoverButton m_hoverButton;
        private ThicknessButton m_thicknessButton;
        private PropertyCopyButton m_propertyCopyButton;
        private PropertyPasteButton m_propertyPasteButton;
        /// <summary>
        /// Delay timer that ScheduleDeferredModuleButtonRefresh restarts on every request. Its tick
        /// stops it first, so several requests in a row produce one module button update.
        /// </summary>
        private System.Windows.Forms.Timer m_deferredModuleButtonRefreshTimer;
        /// <summary>
        /// Debounce timer for save and document-change activity; QueueDocumentActivityRefresh
        /// restarts it on every such event.
        /// </summary>
        private System.Windows.Forms.Timer m_documentActivityRefreshTimer;
        /// <summary>
        /// Polls m_killSwitchEvaluationTask from the UI thread. Its tick returns without doing
        /// anything until the task has completed.
        /// </summary>
        private System.Windows.Forms.Timer m_killSwitchEvaluationTimer;
        private TrialSplashScreen m_splashScreen;
        /// <summary>
        /// Background evaluation of the addon_enabled flag. A false result turns feature access
        /// off, and a faulted task leaves feature access on.
        /// </summary>
        private Task<bool> m_killSwitchEvaluationTask;
        /// <summary>
        /// Measures time since activation for startup log lines. LogStartupPhase logs -1 while this
        /// is null.
        /// </summary>
        private Stopwatch m_activationStopwatch;
        /// <summary>
        /// Document passed with the latest deferred module refresh request. It is used only when
        /// Inventor reports no active document at tick time, and each request overwrites it, even
        /// with null.
        /// </summary>
        private _Document m_deferredModuleButtonDocumentHint;
        /// <summary>
        /// Most recent non-null document from queued save or change activity. A null hint keeps the
        /// previous value.
        /// </summary>
        private _Document m_documentActivityDocumentHint;
        /// <summary>
        /// Keys of open/new transitions seen at kBefore and not yet removed at kAfter, for example
        /// "open:" followed by a path. Keys compare ignoring case, so paths that differ only in
        /// case match.
        /// </summary>
        private readonly HashSet<string> m_trackedDocumentTransitions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counters that Deactivate writes to the log as one summary line.
        /// </summary>
        private readonly PerformanceInvestigationState m_performanceInvestigationState = new PerformanceInvestigationState();
        /// <summary>
        /// Decides whether feature buttons are passed to ribbon creation.
        /// ApplyKillSwitchDisabledState clears it, and nothing in this class sets it back to true.
        /// </summary>
        private bool m_isFeatureAccessEnabled;
        /// <summary>
        /// Set by OnReady and read by the startup watchdog after ConfigureAwait(false), which can
        /// run on another thread; this is why the field is volatile.
        /// </summary>
        private volatile bool m_onReadyReceived;
        /// <summary>
        /// Set at the start of Deactivate so that a watchdog which wakes up later returns without
        /// logging.
        /// </summary>
        private volatile bool m_shutdownRequested;
        /// <summary>
        /// Pending-activity state for the document-activity timer: whether a refresh is waiting,
        /// when the last event arrived, and how many saves and changes were merged into it.
        /// </summary>
        private bool m_documentActivityRefreshPending;
        private DateTime m_lastDocumentActivityUtc;
        private int m_pendingSaveActivityCount;
        private int m_pendingDocumentChangeActivityCount;
        private static readonly TimeSpan s_documentActivityQuietPeriod = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Inventor application shared statically with the rest of the add-in. Deactivate releases
        /// it and sets it to null, so code that can run late reads it with ?. or inside try blocks.
        /// </summary>
        internal static Inventor.Application InventorApp { get; private set; }
        /// <summary>
        /// Class id passed to every ribbon creation and refresh call.
        /// </summary>
        internal static string AddInCLSID { get; private set; }

        #region ApplicationAddInServer Members

        /// <summary>
        /// Tears down in a fixed order: summary log, shutdown flag, COM event handlers, panel
        /// manager, timers, splash screen, modules, then the Inventor reference and a forced
        /// garbage collection. An exception stops the remaining steps and is only logged.
        /// </summary>
        public void Deactivate()
        {
            try
            {
                // Writes the accumulated counters once, before anything is released.
                PropertyToolsLog.Write(nameof(AddInServer), this.m_performanceInvestigationState.BuildSummary());
                // Raised early so that the startup watchdog, if it wakes during or after teardown,
                // returns without logging.
                this.m_shutdownRequested = true;

                if (this.m_applicationEvents != null)
                {
                    if (this.m_newDocumentHandler != null)
                    {
                        // ComAwareEventInfo finds the named COM event on the sink interface and
                        // detaches the stored delegate from this event source.
                        var newDocumentEventInfo = new ComAwareEventInfo(typeof(ApplicationEventsSink_Event), "OnNewDocument");
                        newDocumentEventInfo.RemoveEventHandler(this.m_applicationEvents, this.m_newDocumentHandler);
                        this.m_newDocumentHandler = null;
                    }

                    if (this.m_openDocumentHandler != null)
                    {
                        var openDocumentEventInfo = new ComAwareEventInfo(typeof(ApplicationEventsSink_Event), "OnOpenDocument");
                        openDocumentEventInfo.RemoveEventHandler(this.m_applicationEvents, this.m_openDocumentHandler);
                        this.m_openDocumentHandler = null;
                    }

                    if (this.m_activateDocumentHandler != null)
                    {
                        var activateDocumentEventInfo = new ComAwareEventInfo(typeof(ApplicationEventsSink_Event), "OnActivateDocument");
                        activateDocumentEventInfo.RemoveEventHandler(this.m_applicationEvents, this.m_activateDocumentHandler);
                        this.m_activateDocumentHandler = null;
                    }

                    if (this.m_readyHandler != null)
                    {
                        var readyEventInfo = new ComAwareEventInfo(typeof(ApplicationEventsSink_Event), "OnReady");
                        readyEventInfo.RemoveEventHandler(this.m_applicationEvents, this.m_readyHandler);
                        this.m_readyHandler = null;
                    }

                    if (this.m_saveDocumentHandler != null)
                    {
                        var saveDocumentEventInfo = new ComAwareEventInfo(typeof(ApplicationEventsSink_Event), "OnSaveDocument");
                        saveDocumentEventInfo.RemoveEventHandler(this.m_applicationEvents, this.m_saveDocumentHandler);
                        this.m_saveDocumentHandler = null;
                    }

                    // The document-change sink is released by disposing it rather than through
                    // ComAwareEventInfo.
                    if (this.m_documentChangeSink != null)
                    {
                        this.m_documentChangeSink.Dispose();
                        this.m_documentChangeSink = null;
                    }

                    if (this.m_applicationOptionChangeHandler != null)
                    {
                        var appOptionEventInfo = new ComAwareEventInfo(typeof(ApplicationEventsSink_Event), "OnApplicationOptionChange");
                        appOptionEventInfo.RemoveEventHandler(this.m_applicationEvents, this.m_applicationOptionChangeHandler);
                        this.m_applicationOptionChangeHandler = null;
                    }

                    // Dropping the source after its handlers are removed means a second Deactivate
                    // call skips this whole block.
                    this.m_applicationEvents = null;
                }

                if (this.m_uiEvents != null)
                {
                    if (this.m_environmentChangeHandler != null)
                    {
                        var envChangeEventInfo = new ComAwareEventInfo(typeof(UserInterfaceEventsSink_Event), "OnEnvironmentChange");
                        envChangeEventInfo.RemoveEventHandler(this.m_uiEvents, this.m_environmentChangeHandler);
                        this.m_environmentChangeHandler = null;
                    }

                    if (this.m_resetRibbonHandler != null)
                    {
                        var resetRibbonEventInfo = new ComAwareEventInfo(typeof(UserInterfaceEventsSink_Event), "OnResetRibbonInterface");
                        resetRibbonEventInfo.RemoveEventHandler(this.m_uiEvents, this.m_resetRibbonHandler);
                        this.m_resetRibbonHandler = null;
                    }

                    this.m_uiEvents = null;
                }

                if (this.m_userInputEvents != null)
                {
                    if (this.m_userSelectHandler != null)
                    {
                        var userSelectEventInfo = new ComAwareEventInfo(typeof(UserInputEventsSink_Event), "OnSelect");
                        userSelectEventInfo.RemoveEventHandler(this.m_userInputEvents, this.m_userSelectHandler);
                        this.m_userSelectHandler = null;
                    }

                    if (this.m_userPreSelectHandler != null)
                    {
                        var userPreSelectEventInfo = new ComAwareEventInfo(typeof(UserInputEventsSink_Event), "OnPreSelect");
                        userPreSelectEventInfo.RemoveEventHandler(this.m_userInputEvents, this.m_userPreSelectHandler);
                        this.m_userPreSelectHandler = null;
                    }

                    if (this.m_userUnSelectHandler != null)
                    {
                        var userUnSelectEventInfo = new ComAwareEventInfo(typeof(UserInputEventsSink_Event), "OnUnSelect");
                        userUnSelectEventInfo.RemoveEventHandler(this.m_userInputEvents, this.m_userUnSelectHandler);
                        this.m_userUnSelectHandler = null;
                    }

                    this.m_userInputEvents = null;
                }

                // The panel manager is disposed before the timers whose ticks call into panel and
                // module code.
                this.m_propertyPanelManager?.Dispose();
                this.m_propertyPanelManager = null;

                // Each timer is stopped and has its Tick handler detached before disposal, so no
                // further tick runs this class's handlers.
                if (this.m_deferredModuleButtonRefreshTimer != null)
                {
                    this.m_deferredModuleButtonRefreshTimer.Stop();
                    this.m_deferredModuleButtonRefreshTimer.Tick -= this.DeferredModuleButtonRefreshTimer_Tick;
                    this.m_deferredModuleButtonRefreshTimer.Dispose();
                    this.m_deferredModuleButtonRefreshTimer = null;
                }

                if (this.m_documentActivityRefreshTimer != null)
                {
                    this.m_documentActivityRefreshTimer.Stop();
                    this.m_documentActivityRefreshTimer.Tick -= this.DocumentActivityRefreshTimer_Tick;
                    this.m_documentActivityRefreshTimer.Dispose();
                    this.m_documentActivityRefreshTimer = null;
                }

                if (this.m_killSwitchEvaluationTimer != null)
                {
                    this.m_killSwitchEvaluationTimer.Stop();
                    this.m_killSwitchEvaluationTimer.Tick -= this.KillSwitchEvaluationTimer_Tick;
                    this.m_killSwitchEvaluationTimer.Dispose();
                    this.m_killSwitchEvaluationTimer = null;
                }

                // Close runs only while the form is still live; Dispose runs in either case.
                if (this.m_splashScreen != null)
                {
                    if (!this.m_splashScreen.IsDisposed)
                    {
                        this.m_splashScreen.Close();
                    }

                    this.m_splashScreen.Dispose();
                }

                this.m_splashScreen = null;
                // The kill-switch task is dropped without waiting for it; once its timer is gone,
                // nothing here polls its result.
                this.m_killSwitchEvaluationTask = null;

                this.m_moduleLoader?.Dispose();
                this.m_moduleLoader = null;
                this.m_configurationButton = null;
                this.m_aboutButton = null;
                this.m_donationButton = null;

                // Decrements the runtime wrapper's reference count on the Inventor object. The
                // static property is cleared right after, so code here does not reuse the released
                // wrapper.
                Marshal.ReleaseComObject(InventorApp);
                InventorApp = null;

                // Forces a collection and waits for finalizers, so COM wrappers held only by
                // unreachable objects are finalized now rather than later.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception exception)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Deactivation failed.", exception);
                // Ignore cleanup errors during teardown.
            }
        }

        /// <summary>
        /// Required by the add-in interface; it takes no action for any command id.
        /// </summary>
        public void ExecuteCommand(int commandID)
        {
        }

        /// <summary>
        /// Returns null, so the add-in exposes no automation object.
        /// </summary>
        public object Automation
        {
            get { return null; }
        }

        /// <summary>
        /// Returns a handle that removes one level of suppression when disposed. Only the outermost
        /// call pauses the sink, and nested calls get handles with a null pause. For example, two
        /// nested calls move the count 0→1→2 and pause once; disposing both brings it back to 0,
        /// and the pause is released by the outer handle.
        /// </summary>
        internal IDisposable SuppressDocumentChangeEvents()
        {
            this.m_documentChangeSuppressionCount += 1;

            IDisposable pause = null;
            if (this.m_documentChangeSuppressionCount == 1)
            {
                // When there is no sink, pause stays null and only the counter blocks events.
                pause = this.m_documentChangeSink?.Pause();
            }

            return new DocumentChangeSuppressionHandle(this, pause);
        }

        /// <summary>
        /// Drops events while suppression is active or at any timing other than kAfter. It counts
        /// the rest, tells the panel manager at once, and queues a debounced refresh tagged as a
        /// change rather than a save.
        /// </summary>
        private void OnDocumentChangeFromSink(_Document documentObject, EventTimingEnum beforeOrAfter, uint reasonsForChange, NameValueMap context)
        {
            // Checked first, so suppressed changes are neither counted nor forwarded.
            if (this.m_documentChangeSuppressionCount > 0)
            {
                return;
            }

            if (beforeOrAfter != EventTimingEnum.kAfter)
            {
                return;
            }

            this.m_performanceInvestigationState.RecordDocumentChangeEvent();

            this.m_propertyPanelManager?.NotifyDocumentChanged(documentObject);
            this.QueueDocumentActivityRefresh(documentObject, false);
        }

        /// <summary>
        /// Rebuilds the whole ribbon when Inventor resets it. While feature access is off, only
        /// Configuration, About and the donation button are passed, and the module buttons are an
        /// empty array, so disabled features are not put back by a reset.
        /// </summary>
        private void OnResetRibbonInterface(NameValueMap context)
        {
            try
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Ribbon reset requested.");
                RibbonSetup.CreateRibbonUI(
                    InventorApp,
                    this.m_configurationButton,
                    this.m_aboutButton,
                    this.m_donationButton,
                    this.m_isFeatureAccessEnabled ? this.m_propertyPanelManager : null,
                    this.m_isFeatureAccessEnabled ? this.m_hoverButton : null,
                    this.m_isFeatureAccessEnabled ? this.m_thicknessButton : null,
                    this.m_isFeatureAccessEnabled ? this.m_propertyCopyButton : null,
                    this.m_isFeatureAccessEnabled ? this.m_propertyPasteButton : null,
                    AddInCLSID,
                    this.m_isFeatureAccessEnabled ? this.m_moduleLoader.ModuleButtons : Array.Empty<(ModuleButtonDescriptor Descriptor, ButtonDefinition Button)>());

                // Button states and appearance are refreshed after CreateRibbonUI so that they
                // apply to the rebuilt ribbon.
                this.m_moduleLoader?.UpdateButtonStates(InventorApp.ActiveDocument);

                this.m_configurationButton?.RefreshAppearance();
                this.m_aboutButton?.RefreshAppearance();
                this.m_donationButton?.RefreshAppearance();
                this.m_propertyPanelManager?.RefreshToggleButtonAppearance();

                // The theme is applied, but the current panel selection is kept.
                this.m_propertyPanelManager?.RequestRefresh(applyTheme: true, resetSelection: false);
            }
            catch (Exception exception)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Ribbon reset failed.", exception);
                // Unlike most failures in this class, which are only logged, this one is also
                // shown to the user.
                MessageBox.Show(
                    "Property-tools ribbon reset failed:\n" + exception.Message,
                    "Property-tools Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Remembers the entity under the cursor while a drawing is active, so that
        /// OnUserInputSelect can pass it along with the selection. Highlighting is always left on,
        /// and any exception is swallowed without logging.
        /// </summary>
        private void OnUserInputPreSelect(ref object preSelectEntity, out bool doHighlight, ref ObjectCollection morePreSelectEntities, SelectionDeviceEnum selectionDevice, Point modelPosition, Point2d viewPosition, Inventor.View view)
        {
            doHighlight = true;
            try
            {
                // A null entity leaves the previously remembered entity in place.
                if (preSelectEntity != null)
                {
                    var activeDoc = InventorApp?.ActiveDocument;
                    if (activeDoc is DrawingDocument)
                    {
                        this.m_lastDrawingPreselectEntity = preSelectEntity;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only while a drawing is active, forwards the first just-selected entity and the last
        /// drawing pre-selection to the panel manager.
        /// </summary>
        private void OnUserInputSelect(ObjectsEnumerator justSelectedEntities, ref ObjectCollection moreSelectedEntities, SelectionDeviceEnum selectionDevice, Point modelPosition, Point2d viewPosition, Inventor.View view)
        {
            try
            {
                var activeDoc = InventorApp?.ActiveDocument;
                if (!(activeDoc is DrawingDocument))
                {
                    return;
                }

                object selectedEntity = null;
                // The enumerator is indexed from 1, so index 1 is the first item. With zero items
                // the panel still receives a null selection.
                if (justSelectedEntities != null && justSelectedEntities.Count >= 1)
                {
                    selectedEntity = justSelectedEntities[1];
                }

                this.m_propertyPanelManager?.NotifyUserSelection(selectedEntity, this.m_lastDrawingPreselectEntity);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "UserInputEvents.OnSelect handler failed.", ex);
            }
        }

        /// <summary>
        /// Any unselect clears both the remembered pre-selection and the panel's selection,
        /// whichever entities or document were involved.
        /// </summary>
        private void OnUserInputUnSelect(ObjectsEnumerator unSelectedEntities, SelectionDeviceEnum selectionDevice, Point modelPosition, Point2d viewPosition, Inventor.View view)
        {
            try
            {
                this.m_lastDrawingPreselectEntity = null;
                this.m_propertyPanelManager?.NotifyUserSelectionCleared();
            }
            catch
            {
            }
        }
        #endregion

        /// <summary>
        /// Writes, for example, "Startup phase: OnReady received; elapsedMs=5120; threadId=1".
        /// elapsedMs is -1 when no stopwatch is set.
        /// </summary>
        private void LogStartupPhase(string phase)
        {
            var elapsedMs = this.m_activationStopwatch?.ElapsedMilliseconds ?? -1;
            PropertyToolsLog.Write(nameof(AddInServer), $"Startup phase: {phase}; elapsedMs={elapsedMs}; threadId={System.Environment.CurrentManagedThreadId}");
        }

        /// <summary>
        /// Central path for panel refreshes from application events. It ignores every timing but
        /// kAfter and records the request. It repaints the buttons only when applyTheme is set and
        /// the panel is not suspending refreshes, then asks the panel to refresh and schedules the
        /// deferred module update. Errors are logged instead of propagating into Inventor's event.
        /// </summary>
        private void RequestPanelRefresh(EventTimingEnum beforeOrAfter, bool applyTheme, bool resetSelection, _Document documentHint = null)
        {
            if (beforeOrAfter != EventTimingEnum.kAfter)
            {
                return;
            }

            var stopwatch = Stopwatch.StartNew();
            try
            {
                this.m_performanceInvestigationState.RecordRefreshRequest(applyTheme, resetSelection);
                PropertyToolsLog.Write(nameof(AddInServer), $"RequestPanelRefresh applyTheme={applyTheme}; resetSelection={resetSelection}");

                // With no panel manager, ?? false treats refreshes as not suspended, so the
                // buttons still repaint.
                if (applyTheme && !(this.m_propertyPanelManager?.IsRefreshSuspended ?? false))
                {
                    this.m_configurationButton?.RefreshAppearance();
                    this.m_aboutButton?.RefreshAppearance();
                    this.m_hoverButton?.RefreshAppearance();
                    this.m_thicknessButton?.RefreshAppearance();
                    this.m_propertyCopyButton?.RefreshAppearance();
                    this.m_propertyPasteButton?.RefreshAppearance();
                    this.m_moduleLoader?.RefreshButtonAppearance();
                    this.m_propertyPanelManager?.RefreshToggleButtonAppearance();
                }

                this.m_propertyPanelManager?.RequestRefresh(applyTheme, resetSelection);
                // Module button states are not updated here; the document hint is handed to the
                // delay timer instead.
                this.ScheduleDeferredModuleButtonRefresh(documentHint);
                var totalMs = stopwatch.ElapsedMilliseconds;
                PropertyToolsLog.Write(nameof(AddInServer), $"RequestPanelRefresh timing: total={totalMs}ms; applyTheme={applyTheme}; resetSelection={resetSelection}");
            }
            catch (Exception exception)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Panel refresh request failed.", exception);
            }
        }

        /// <summary>
        /// Restarts the delay timer with the newest hint, and drops the request when there is no
        /// timer. Three calls in quick succession give one tick, which uses the third hint.
        /// </summary>
        private void ScheduleDeferredModuleButtonRefresh(_Document documentHint)
        {
            if (this.m_deferredModuleButtonRefreshTimer == null)
            {
                return;
            }

            this.m_deferredModuleButtonDocumentHint = documentHint;
            this.m_deferredModuleButtonRefreshTimer.Stop();
            this.m_deferredModuleButtonRefreshTimer.Start();
        }

        /// <summary>
        /// Debounces save and change activity. With no timer it falls back to an immediate refresh
        /// that neither applies the theme nor resets the selection. Otherwise it records the hint,
        /// marks a refresh as pending, stamps the time and bumps the matching counter, then
        /// restarts the timer so the wait counts from the latest event. For example, two saves and
        /// three changes in quick succession leave the counts at 2 and 3 with one pending refresh.
        /// </summary>
        private void QueueDocumentActivityRefresh(_Document documentHint, bool isSaveEvent)
        {
            if (this.m_documentActivityRefreshTimer == null)
            {
                this.RequestPanelRefresh(EventTimingEnum.kAfter, false, false, documentHint);
                return;
            }

            this.m_documentActivityDocumentHint = documentHint ?? this.m_documentActivityDocumentHint;
            this.m_documentActivityRefreshPending = true;
            this.m_lastDocumentActivityUtc = DateTime.UtcNow;

            if (isSaveEvent)
            {
                this.m_pendingSaveActivityCount++;
            }
            else
            {
                this.m_pendingDocumentChangeActivityCount++;
            }

            this.m_documentActivityRefreshTimer.Stop();
            this.m_documentActivityRefreshTimer.Start();
        }

        /// <summary>
        /// Runs once per scheduled refresh. It stops the timer first so it does not repeat, then
        /// updates module button states for the active document, falling back to the stored hint
        /// when Inventor reports none.
        /// </summary>
        private void DeferredModuleButtonRefreshTimer_Tick(object sender, EventArgs e)
        {
            // Returns when the timer field has already been cleared.
            if (this.m_deferredModuleButtonRefreshTimer == null)
            {
                return;
            }

            this.m_deferredModuleButtonRefreshTimer.Stop();

            try
            {
                this.m_moduleLoader?.UpdateButtonStates(InventorApp?.ActiveDocument ?? this.m_deferredModuleButtonDocumentHint);
            }
            catch (Exception exception)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Scheduled module button refresh failed.", exception);
            }
        }

        /// <summary>
        /// Polled on the UI thread until the background task finishes. Only then is the timer
        /// stopped and the result read, so reading Result does not block.
        /// </summary>
        private void KillSwitchEvaluationTimer_Tick(object sender, EventArgs e)
        {
            if (this.m_killSwitchEvaluationTask == null || !this.m_killSwitchEvaluationTask.IsCompleted)
            {
                return;
            }

            this.m_killSwitchEvaluationTimer?.Stop();

            bool addonEnabled;
            try
            {
                // Result rethrows a faulted or cancelled task's exception, which the catch below
                // handles by keeping features on.
                addonEnabled = this.m_killSwitchEvaluationTask.Result;
            }
            catch (Exception exception)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Kill-switch evaluation failed; keeping feature access enabled.", exception);
                return;
            }

            // Only an explicit false disables features; true is just logged.
            if (!addonEnabled)
            {
                this.ApplyKillSwitchDisabledState();
                return;
            }

            PropertyToolsLog.Write(nameof(AddInServer), "PostHog addon_enabled evaluation completed. addonEnabled=True; feature access remains enabled.");
        }

        /// <summary>
        /// Turns feature access off once, because the flag check makes repeated calls do nothing.
        /// It rebuilds the ribbon with only Configuration, About and the donation button and an
        /// empty module list, then refreshes the buttons that remain.
        /// </summary>
        private void ApplyKillSwitchDisabledState()
        {
            if (!this.m_isFeatureAccessEnabled)
            {
                return;
            }

            // Cleared before the rebuild, so that even if the rebuild throws, later ribbon resets
            // and module reloads also leave the features out.
            this.m_isFeatureAccessEnabled = false;
            PropertyToolsLog.Write(nameof(AddInServer), "addon_enabled=false: disabling feature access. Configuration and About remain available.");

            try
            {
                RibbonSetup.CreateRibbonUI(
                    InventorApp,
                    this.m_configurationButton,
                    this.m_aboutButton,
                    this.m_donationButton,
                    null,
                    null,
                    null,
                    null,
                    null,
                    AddInCLSID,
                    Array.Empty<(ModuleButtonDescriptor Descriptor, ButtonDefinition Button)>());

                this.m_moduleLoader?.UpdateButtonStates(InventorApp?.ActiveDocument);
                this.m_configurationButton?.RefreshAppearance();
                this.m_aboutButton?.RefreshAppearance();
                this.m_donationButton?.RefreshAppearance();
            }
            catch (Exception exception)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Applying kill-switch disabled ribbon state failed.", exception);
            }
        }

        /// <summary>
        /// Returns the full path when the document has one, otherwise its display name, and
        /// "(null)" for a null document; the result is used in log messages.
        /// </summary>
        private static string GetDocumentDisplayName(_Document documentObject)
        {
            if (documentObject == null)
            {
                return "(null)";
            }

            try
            {
                return string.IsNullOrWhiteSpace(documentObject.FullFileName)
                    ? documentObject.DisplayName
                    : documentObject.FullFileName;
            }
            catch (Exception exception)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Document display name lookup failed.", exception);
                return documentObject.DisplayName;
            }
        }

        /// <summary>
        /// Turns any failure reading the active document into null, so callers treat it the same as
        /// having no active document.
        /// </summary>
        private _Document TryGetActiveDocumentSafe()
        {
            try
            {
                return InventorApp?.ActiveDocument;
            }
            catch (Exception exception)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Active document lookup failed.", exception);
                return null;
            }
        }

        /// <summary>
        /// Decides whether an open or new event concerns the active document. It returns true when
        /// either document is unknown, when both are the same object, or when both have the same
        /// non-blank path ignoring case. It returns false otherwise, including when the path
        /// comparison throws; for example, opening A.ipt while B.iam stays active returns false.
        /// </summary>
        private bool ShouldRefreshForOpenedDocument(_Document documentObject)
        {
            var activeDocument = this.TryGetActiveDocumentSafe();
            if (documentObject == null || activeDocument == null)
            {
                // When either side is unknown, the event is treated as relevant.
                return true;
            }

            if (ReferenceEquals(activeDocument, documentObject))
            {
                return true;
            }

            try
            {
                // Blank paths never match here, so a document without a path counts as active only
                // through the reference check above.
                if (!string.IsNullOrWhiteSpace(activeDocument.FullFileName) &&
                    !string.IsNullOrWhiteSpace(documentObject.FullFileName) &&
                    string.Equals(activeDocument.FullFileName, documentObject.FullFileName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Open-document active-document comparison failed.", exception);
            }

            return false;
        }

        /// <summary>
        /// Decides whether an open or new event should update the tracked set and notify the panel.
        /// At kAfter it returns true if the matching kBefore key is still tracked, and otherwise
        /// falls back to the active-document test. At other timings it accepts a known document
        /// that passes that test, or else compares the name hint with the active document's path.
        /// </summary>
        private bool ShouldTrackDocumentTransition(EventTimingEnum beforeOrAfter, _Document documentObject, string documentNameHint, bool isNewDocument)
        {
            var transitionKey = BuildTrackedDocumentTransitionKey(documentObject, documentNameHint, isNewDocument);

            if (beforeOrAfter == EventTimingEnum.kAfter)
            {
                // A still-tracked key makes kAfter return true without checking the active
                // document, so every kBefore add is paired with a kAfter removal.
                return !string.IsNullOrWhiteSpace(transitionKey) && this.m_trackedDocumentTransitions.Contains(transitionKey)
                    ? true
                    : this.ShouldRefreshForOpenedDocument(documentObject);
            }

            if (documentObject != null && this.ShouldRefreshForOpenedDocument(documentObject))
            {
                return true;
            }

            return this.IsActiveDocumentMatch(documentNameHint);
        }

        /// <summary>
        /// Adds the key at kBefore and removes it at any other timing, ignoring blank keys. HashSet
        /// Add and Remove tolerate duplicate and missing keys, so a kAfter with no matching kBefore
        /// does nothing.
        /// </summary>
        private void UpdateTrackedDocumentTransition(EventTimingEnum beforeOrAfter, _Document documentObject, string documentNameHint, bool isNewDocument)
        {
            var transitionKey = BuildTrackedDocumentTransitionKey(documentObject, documentNameHint, isNewDocument);
            if (string.IsNullOrWhiteSpace(transitionKey))
            {
                return;
            }

            if (beforeOrAfter == EventTimingEnum.kBefore)
            {
                this.m_trackedDocumentTransitions.Add(transitionKey);
            }
            else
            {
                this.m_trackedDocumentTransitions.Remove(transitionKey);
            }
        }

        /// <summary>
        /// Returns true only when the hint is non-blank and equals the active document's non-blank
        /// full path, ignoring case. Any lookup failure gives false.
        /// </summary>
        private bool IsActiveDocumentMatch(string documentNameHint)
        {
            if (string.IsNullOrWhiteSpace(documentNameHint))
            {
                return false;
            }

            var activeDocument = this.TryGetActiveDocumentSafe();
            if (activeDocument == null)
            {
                return false;
            }

            try
            {
                return !string.IsNullOrWhiteSpace(activeDocument.FullFileName) &&
                       string.Equals(activeDocument.FullFileName, documentNameHint, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception exception)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Active-document comparison for transition tracking failed.", exception);
                return false;
            }
        }

        /// <summary>
        /// Prefixes the document key with "new" or "open", so the two kinds of event never share a
        /// key; for example, the hint " C:\A.ipt " on an open gives "open:C:\A.ipt". A blank key
        /// gives an empty string, which callers treat as untracked.
        /// </summary>
        private static string BuildTrackedDocumentTransitionKey(_Document documentObject, string documentNameHint, bool isNewDocument)
        {
            var transitionKind = isNewDocument ? "new" : "open";
            var documentKey = GetTrackedDocumentKey(documentObject, documentNameHint);
            if (!string.IsNullOrWhiteSpace(documentKey))
            {
                return transitionKind + ":" + documentKey;
            }

            return string.Empty;
        }

        /// <summary>
        /// Picks the key source in order: the trimmed name hint, then the full path, then the
        /// display name, else an empty string. The source is chosen on each call, so a kBefore and
        /// kAfter pair gets the same key only when both calls resolve to the same text.
        /// </summary>
        private static string GetTrackedDocumentKey(_Document documentObject, string documentNameHint)
        {
            if (!string.IsNullOrWhiteSpace(documentNameHint))
            {
                return documentNameHint.Trim();
            }

            if (documentObject == null)
            {
                return string.Empty;
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(documentObject.FullFileName))
                {
                    return documentObject.FullFileName;
                }
            }
            catch (Exception exception)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Tracked-document key lookup failed.", exception);
            }

            try
            {
                return documentObject.DisplayName ?? string.Empty;
            }
            catch (Exception exception)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Tracked-document display-name lookup failed.", exception);
                return string.Empty;
            }
        }

        /// <summary>
        /// Updates availability of the hover, thickness, copy and paste buttons for the active
        /// document, or for null if the lookup fails. It then forces hover and thickness off when
        /// the license does not allow them; because this check runs after UpdateAvailability, it
        /// overrides what those calls set.
        /// </summary>
        private void UpdateHoverAndThicknessAvailability()
        {
            Document doc = null;
            try
            {
                doc = InventorApp?.ActiveDocument;
            }
            catch (Exception exception)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Active document lookup for Hover/Thickness availability failed.", exception);
            }

            this.m_hoverButton?.UpdateAvailability(doc);
            this.m_thicknessButton?.UpdateAvailability(doc);
            this.m_propertyCopyButton?.UpdateAvailability(doc);
            this.m_propertyPasteButton?.UpdateAvailability(doc);

            if (!LicenseHelper.AllowsHoverAndThickness)
            {
                if (this.m_hoverButton?.ButtonDefinition != null)
                {
                    this.m_hoverButton.ButtonDefinition.Enabled = false;
                }

                if (this.m_thicknessButton?.ButtonDefinition != null)
                {
                    this.m_thicknessButton.ButtonDefinition.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Applies the stored logging settings. Missing, unreadable or malformed configuration
        /// leaves logging as it was, and other exception types propagate.
        /// </summary>
        private static void InitializeLoggingConfiguration()
        {
            try
            {
                PropertyToolsLog.ApplyConfiguration(PropertyToolsConfigurationStore.Load());
            }
            catch (InvalidOperationException)
            {
                // Ignore when the configuration has not been persisted yet.
            }
            catch (IOException)
            {
                // Ignore when the configuration has not been persisted yet.
            }
            catch (UnauthorizedAccessException)
            {
                // Ignore when the configuration has not been persisted yet.
            }
            catch (XmlException)
            {
                // Ignore when the configuration payload is invalid.
            }
        }

        /// <summary>
        /// Reads the user name through dynamic late binding on GeneralOptions. Any failure,
        /// including a null InventorApp, yields an empty string.
        /// </summary>
        private static string TryGetPostHogUserName()
        {
            try
            {
                dynamic generalOptions = InventorApp.GeneralOptions;
                return (string)(generalOptions?.UserName?.ToString() ?? string.Empty);
            }
            catch (Exception exception)
            {
                PropertyToolsLog.Write(nameof(AddInServer), "Could not read Inventor user name for PostHog telemetry.", exception);
                return string.Empty;
            }
        }

        /// <summary>
        /// Gives the panel manager lambdas that read Inventor state each time they are invoked: one
        /// for the owner window, and four Auto Size callbacks bound to the first loaded module
        /// implementing IAutoSizeCapable. Each lambda reads the active document at call time and
        /// catches its own exceptions. ReloadModuleButtons calls this again so that the probes
        /// follow newly loaded modules.
        /// </summary>
        private void WireExpressionPickerProbes()
        {
            // Inventor main window HWND, used as the owner window of the Expression Picker.
            this.m_propertyPanelManager.SetInventorMainWindowProbe(() =>
            {
                try
                {
                    // MainFrameHWND is an integer handle; zero means there is no window, which is
                    // reported as null.
                    IntPtr hwnd = new IntPtr(InventorApp.MainFrameHWND);
                    return hwnd == IntPtr.Zero ? null : new NativeWindowWrapper(hwnd);
                }
                catch
                {
                    return null;
                }
            });

            // Wire the picker's Auto Size probes to the first module that supports Auto Size.
            var autoSizeCapable = this.m_moduleLoader.Modules
                .OfType<IAutoSizeCapable>()
                .FirstOrDefault();

            // With no capable module, all four probes are cleared with nulls.
            if (autoSizeCapable == null)
            {
                this.m_propertyPanelManager.SetAutoSizeProbes(null, null, null, null);
                return;
            }

            this.m_propertyPanelManager.SetAutoSizeProbes(
                getInfo: () =>
                {
                    try
                    {
                        var doc = InventorApp?.ActiveDocument;
                        if (doc is null)
                        {
                            return null;
                        }
                        var (supports, active) = autoSizeCapable.GetAutoSizeInfo(doc);
                        // The icon is fetched only when the document supports Auto Size.
                        System.Drawing.Bitmap smallIcon = supports ? autoSizeCapable.GetAutoSizeSmallIcon() : null;
                        return new PropertyTools.UI.ExpressionPickerDialog.AutoSizeInfo(supports, active, smallIcon);
                    }
                    catch
                    {
                        return null;
                    }
                },
                run: () =>
                {
                    try
                    {
                        var doc = InventorApp?.ActiveDocument;
                        if (doc is not null)
                        {
                            autoSizeCapable.RunAutoSize(doc);
                        }
                    }
                    catch (Exception exception)
                    {
                        PropertyToolsLog.Write(nameof(AddInServer), "RunAutoSize from expression picker failed.", exception);
                        return;
                    }
                },
                deactivate: () =>
                {
                    try
                    {
                        var doc = InventorApp?.ActiveDocument;
                        if (doc is not null)
                        {
                            autoSizeCapable.DeactivateAutoSize(doc);
                        }
                    }
                    catch (Exception exception)
                    {
                        PropertyToolsLog.Write(nameof(AddInServer), "DeactivateAutoSize from expression picker failed.", exception);
                        return;
                    }
                },
                isActive: () =>
                {
                    try
                    {
                        var doc = InventorApp?.ActiveDocument;
                        if (doc is null)
                        {
                            return false;
                        }
                        // Auto Size counts as active only when it is also supported.
                        var (supports, active) = autoSizeCapable.GetAutoSizeInfo(doc);
                        return supports && active;
                    }
                    catch
                    {
                        return false;
                    }
                });
        }

        /// <summary>
        /// Handles both timings of an open. The transition test may notify the panel and update the
        /// tracking key. At kAfter, an open of a non-active document is counted and skipped;
        /// otherwise the event is logged and passed to RequestPanelRefresh with resetSelection,
        /// which ignores kBefore. For example, a kBefore open of the active path tracks its key,
        /// and the kAfter removes the key and notifies the panel before the active-document check
        /// decides on the refresh.
        /// </summary>
        private void OnOpenDocument(_Document documentObject, string fullDocumentName, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode)
        {
            // The add-in does not claim the event, so Inventor continues its normal handling.
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            bool shouldTrackDocumentTransition = this.ShouldTrackDocumentTransition(beforeOrAfter, documentObject, fullDocumentName, false);
            if (shouldTrackDocumentTransition)
            {
                this.UpdateTrackedDocumentTransition(beforeOrAfter, documentObject, fullDocumentName, false);
                this.m_propertyPanelManager?.NotifyDocumentOpen(beforeOrAfter);
            }

            // ShouldRefreshForOpenedDocument is checked again because a tracked key can make the
            // transition test true for a document that is not active.
            if (beforeOrAfter == EventTimingEnum.kAfter && !this.ShouldRefreshForOpenedDocument(documentObject))
            {
                this.m_performanceInvestigationState.RecordSkippedNonActiveOpenDocumentRefresh(false);
                return;
            }

            if (shouldTrackDocumentTransition || beforeOrAfter == EventTimingEnum.kAfter)
            {
                PropertyToolsLog.Write(nameof(AddInServer), $"OnOpenDocument {beforeOrAfter}; document={GetDocumentDisplayName(documentObject)}; fullDocumentName={fullDocumentName ?? string.Empty}");
            }

            this.RequestPanelRefresh(beforeOrAfter, false, true, documentObject);
        }

        /// <summary>
        /// Same flow as OnOpenDocument, but keyed with the "new" prefix and no name hint, so the
        /// key comes from the document's full path or display name.
        /// </summary>
        private void OnNewDocument(_Document documentObject, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            bool shouldTrackDocumentTransition = this.ShouldTrackDocumentTransition(beforeOrAfter, documentObject, null, true);
            if (shouldTrackDocumentTransition)
            {
                this.UpdateTrackedDocumentTransition(beforeOrAfter, documentObject, null, true);
                this.m_propertyPanelManager?.NotifyDocumentOpen(beforeOrAfter);
            }

            if (beforeOrAfter == EventTimingEnum.kAfter && !this.ShouldRefreshForOpenedDocument(documentObject))
            {
                this.m_performanceInvestigationState.RecordSkippedNonActiveOpenDocumentRefresh(true);
                return;
            }

            if (shouldTrackDocumentTransition || beforeOrAfter == EventTimingEnum.kAfter)
            {
                PropertyToolsLog.Write(nameof(AddInServer), $"OnNewDocument {beforeOrAfter}; document={GetDocumentDisplayName(documentObject)}");
            }

            this.RequestPanelRefresh(beforeOrAfter, false, true, documentObject);
        }

        /// <summary>
        /// Logs and calls TrialNagService.CheckAndNag at every timing. At kAfter it also updates
        /// module buttons and hover/thickness availability immediately, before the kAfter-only
        /// panel refresh, which schedules a delayed module update as well.
        /// </summary>
        private void OnActivateDocument(_Document documentObject, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            PropertyToolsLog.Write(nameof(AddInServer), $"OnActivateDocument {beforeOrAfter}; document={GetDocumentDisplayName(documentObject)}");

            TrialNagService.CheckAndNag();

            // Update the module button states immediately when the document becomes active.
            if (beforeOrAfter == EventTimingEnum.kAfter)
            {
                try
                {
                    // The event's own document is preferred, with the active document as the
                    // fallback.
                    this.m_moduleLoader?.UpdateButtonStates(documentObject ?? InventorApp?.ActiveDocument);
                    this.UpdateHoverAndThicknessAvailability();
                }
                catch (Exception exception)
                {
                    PropertyToolsLog.Write(nameof(AddInServer), "Immediate module button-state update on document activation failed.", exception);
                }
            }

            this.RequestPanelRefresh(beforeOrAfter, false, true, documentObject);
        }

        /// <summary>
        /// At kBefore it lets modules react to the coming save through RaiseDocumentSaving, but
        /// only when the object is a Document. At kAfter it counts the save and queues a debounced
        /// refresh; other timings are ignored.
        /// </summary>
        private void OnSaveDocument(_Document documentObject, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            if (beforeOrAfter == EventTimingEnum.kBefore)
            {
                if (documentObject is Inventor.Document document)
                {
                    this.m_moduleLoader?.RaiseDocumentSaving(document);
                }

                return;
            }

            if (beforeOrAfter != EventTimingEnum.kAfter)
            {
                return;
            }

            this.m_performanceInvestigationState.RecordSaveEvent();
            this.QueueDocumentActivityRefresh(documentObject, true);
        }

        /// <summary>
        /// Acts only after an environment is activated: it makes sure the dockable window exists
        /// and rechecks button availability. Deactivations and kBefore calls are ignored.
        /// </summary>
        private void OnEnvironmentChange(Inventor.Environment environment, EnvironmentStateEnum environmentState, EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            if (beforeOrAfter != EventTimingEnum.kAfter || environmentState != EnvironmentStateEnum.kActivateEnvironmentState)
            {
                return;
            }

            this.m_propertyPanelManager?.EnsureDockableWindowCreated();

            // Re-check Hover/Thickness availability when entering a drawing or part environment
            this.UpdateHoverAndThicknessAvailability();
        }

        /// <summary>
        /// The refresh applies the theme and keeps the selection. RequestPanelRefresh ignores
        /// non-kAfter timing, and no document hint is given.
        /// </summary>
        private void OnApplicationOptionChange(EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;
            this.RequestPanelRefresh(beforeOrAfter, true, false);
        }

        /// <summary>
        /// Reloads the module buttons and refreshes their look and state. It then refreshes the
        /// ribbon with them, or with an empty list while feature access is off, and finally rebinds
        /// the picker probes; ModuleButtons is read only after ReloadButtons has run.
        /// </summary>
        private void ReloadModuleButtons()
        {
            this.m_moduleLoader.ReloadButtons();
            this.m_moduleLoader.RefreshButtonAppearance();
            this.m_moduleLoader.UpdateButtonStates(InventorApp?.ActiveDocument);

            RibbonSetup.RefreshRibbonUI(
                InventorApp,
                AddInCLSID,
                this.m_isFeatureAccessEnabled ? this.m_moduleLoader.ModuleButtons : Array.Empty<(ModuleButtonDescriptor Descriptor, ButtonDefinition Button)>());

            // Re-wire probes in case new modules were loaded
            this.WireExpressionPickerProbes();
        }

        /// <summary>
        /// Runs only at kAfter. It calls CompleteStartup on the splash screen, marks readiness for
        /// the watchdog, and refreshes the main buttons and the panel toggle. It then tells the
        /// panel the application is ready, links the panel's configure request to the Configuration
        /// button's "Properties" action, and updates module button states with a null document.
        /// </summary>
        private void OnReady(EventTimingEnum beforeOrAfter, NameValueMap context, out HandlingCodeEnum handlingCode)
        {
            handlingCode = HandlingCodeEnum.kEventNotHandled;

            if (beforeOrAfter != EventTimingEnum.kAfter)
            {
                return;
            }

            PropertyToolsLog.Write(nameof(AddInServer), "OnReady kAfter received.");
            this.LogStartupPhase("OnReady received");
            this.m_splashScreen?.CompleteStartup();
            this.m_onReadyReceived = true;
            this.m_configurationButton?.RefreshAppearance();
            this.m_aboutButton?.RefreshAppearance();

            if (this.m_propertyPanelManager != null)
            {
                this.m_propertyPanelManager.RefreshToggleButtonAppearance();
                this.m_propertyPanelManager.NotifyApplicationReady(beforeOrAfter);
                this.m_propertyPanelManager.ConfigurePropertiesRequested += (_, _) =>
                    this.m_configurationButton?.ExecuteInternal("Properties");
            }

            this.m_moduleLoader?.UpdateButtonStates(null);
        }

        /// <summary>
        /// Waits 45 seconds, then logs a warning only if OnReady has not arrived and shutdown has
        /// not started. ConfigureAwait(false) lets the check run off the UI thread, which is why
        /// both flags are volatile.
        /// </summary>
        private async Task RunStartupWatchdogAsync()
        {
            await Task.Delay(TimeSpan.FromSeconds(45)).ConfigureAwait(false);

            if (this.m_shutdownRequested || this.m_onReadyReceived)
            {
                return;
            }

            PropertyToolsLog.Write(
                nameof(AddInServer),
                "Startup watchdog: OnReady not received within 45s of Activate completion; Inventor UI thread blocked during startup or still initializing.");
        }

        /// <summary>
        /// Plain counters for the Deactivate summary, with uptime measured by a stopwatch started
        /// when this object is constructed.
        /// </summary>
        private sealed class PerformanceInvestigationState
        {
            private readonly Stopwatch m_lifetime = Stopwatch.StartNew();
            private int m_saveEventCount;
            private int m_documentChangeEventCount;
            private int m_refreshRequestCount;
            private int m_themeRefreshRequestCount;
            private int m_resetSelectionRefreshRequestCount;
            private int m_deferredDocumentActivityRefreshCount;
            private int m_suppressedSaveRefreshCount;
            private int m_suppressedDocumentChangeRefreshCount;
            private int m_skippedNonActiveOpenDocumentRefreshCount;
            private int m_skippedNonActiveNewDocumentRefreshCount;

            internal void RecordSaveEvent()
            {
                this.m_saveEventCount++;
            }

            internal void RecordDocumentChangeEvent()
            {
                this.m_documentChangeEventCount++;
            }

            /// <summary>
            /// Every request counts once in the total. A request with both flags set also counts in
            /// both sub-totals, so (true, true) adds 1 to all three, and the sub-totals can add up
            /// to more than the total.
            /// </summary>
            internal void RecordRefreshRequest(bool applyTheme, bool resetSelection)
            {
                this.m_refreshRequestCount++;

                if (applyTheme)
                {
                    this.m_themeRefreshRequestCount++;
                }

                if (resetSelection)
                {
                    this.m_resetSelectionRefreshRequestCount++;
                }
            }

            /// <summary>
            /// Adds one merged refresh plus the saves and changes merged into it; for example, a
            /// refresh covering 2 saves and 3 changes adds 1, 2 and 3.
            /// </summary>
            internal void RecordDeferredDocumentActivityRefresh(int saveEventCount, int documentChangeEventCount)
            {
                this.m_deferredDocumentActivityRefreshCount++;
                this.m_suppressedSaveRefreshCount += saveEventCount;
                this.m_suppressedDocumentChangeRefreshCount += documentChangeEventCount;
            }

            /// <summary>
            /// New and opened documents are counted separately.
            /// </summary>
            internal void RecordSkippedNonActiveOpenDocumentRefresh(bool isNewDocument)
            {
                if (isNewDocument)
                {
                    this.m_skippedNonActiveNewDocumentRefreshCount++;
                }
                else
                {
                    this.m_skippedNonActiveOpenDocumentRefreshCount++;
                }
            }

            /// <summary>
            /// Produces a single line such as "Phase 1 counters. uptime=00:12:03.4560000;
            /// saveEvents=4; ...". The uptime uses TimeSpan's default format.
            /// </summary>
            internal string BuildSummary()
            {
                var builder = new StringBuilder();
                builder.Append("Phase 1 counters. ");
                builder.Append("uptime=");
                builder.Append(this.m_lifetime.Elapsed);
                builder.Append("; saveEvents=");
                builder.Append(this.m_saveEventCount);
                builder.Append("; documentChangeEvents=");
                builder.Append(this.m_documentChangeEventCount);
                builder.Append("; panelRefreshRequests=");
                builder.Append(this.m_refreshRequestCount);
                builder.Append("; themeRefreshRequests=");
                builder.Append(this.m_themeRefreshRequestCount);
                builder.Append("; resetSelectionRefreshRequests=");
                builder.Append(this.m_resetSelectionRefreshRequestCount);
                builder.Append("; deferredDocumentActivityRefreshes=");
                builder.Append(this.m_deferredDocumentActivityRefreshCount);
                builder.Append("; suppressedSaveRefreshRequests=");
                builder.Append(this.m_suppressedSaveRefreshCount);
                builder.Append("; suppressedDocumentChangeRefreshRequests=");
                builder.Append(this.m_suppressedDocumentChangeRefreshCount);
                builder.Append("; skippedNonActiveOpenDocumentRefreshes=");
                builder.Append(this.m_skippedNonActiveOpenDocumentRefreshCount);
                builder.Append("; skippedNonActiveNewDocumentRefreshes=");
                builder.Append(this.m_skippedNonActiveNewDocumentRefreshCount);
                return builder.ToString();
            }
        }

        /// <summary>
        /// Undoes one SuppressDocumentChangeEvents call. Dispose can be called more than once,
        /// because the owner reference is cleared first and a second call returns at once. The
        /// counter is never taken below zero, and the pause, held only by the handle that started
        /// suppression, is disposed last.
        /// </summary>
        private sealed class DocumentChangeSuppressionHandle : IDisposable
        {
            private AddInServer m_owner;
            private IDisposable m_pause;

            internal DocumentChangeSuppressionHandle(AddInServer owner, IDisposable pause)
            {
                this.m_owner = owner;
                this.m_pause = pause;
            }

            public void Dispose()
            {
                var owner = this.m_owner;
                this.m_owner = null;
                if (owner == null)
                {
                    return;
                }

                if (owner.m_documentChangeSuppressionCount > 0)
                {
                    owner.m_documentChangeSuppressionCount -= 1;
                }

                var pause = this.m_pause;
                this.m_pause = null;
                pause?.Dispose();
            }
        }

        // Wraps an IntPtr HWND as System.Windows.Forms.IWin32Window.
        private sealed class NativeWindowWrapper : System.Windows.Forms.IWin32Window
        {
            public NativeWindowWrapper(IntPtr handle)
            {
                this.Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
