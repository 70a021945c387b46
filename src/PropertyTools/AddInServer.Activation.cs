/*
 * Brings the add-in up when the host loads it and prepares the debounced document refresh and the
 * host event subscriptions that later drive it. Activate runs in a fixed order: host application
 * and client id, logging, stored settings and host version, licence, background update and
 * telemetry work, splash, panel manager and buttons, modules, configuration button, ribbon, then
 * timers and events. Two WinForms timers are only created here: one polls the kill-switch task
 * every 500 ms, and the other, DocumentActivityRefreshTimer_Tick, runs one panel refresh once
 * saves and changes have been quiet long enough. Each event handler is stored in a field before it
 * is attached.
 */
namespace PropertyTools
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Runtime.InteropServices;
    using global::System.Windows.Forms;
    using global::PropertyTools.Commands;
    using global::PropertyTools.Configuration;
    using global::PropertyTools.Modules;
    using global::PropertyTools.UI;
    using global::PropertyTools.Utilities;
    using Inventor;

    public partial class AddInServer
    {
        /// <summary>
        /// How often the kill-switch task is polled from the UI thread.
        /// </summary>
        private const int KillSwitchPollIntervalMs = 500;

        /// <summary>
        /// Delay of the one-shot module button refresh; repeated requests inside it collapse.
        /// </summary>
        private const int DeferredModuleButtonRefreshDelayMs = 250;

        /// <summary>
        /// Sets up everything Deactivate tears down, in dependency order: the application and the
        /// buttons' shared application first, then logging and the licence (the splash, the panel
        /// colours, module loading and the Hover/Thickness gate read it), then the panel, buttons,
        /// modules and ribbon, and the host events last so no handler runs half-initialised.
        /// </summary>
        public void Activate(ApplicationAddInSite addInSiteObject, bool firstTime)
        {
            // Started before anything else, so the elapsed time reported by LogStartupPhase covers
            // the whole activation.
            this.m_activationStopwatch = Stopwatch.StartNew();
            // A failure at any step is logged and shown in a message box but not rethrown, so the
            // host keeps running with only the parts built before the failing step.
            try
            {
                InventorApp = addInSiteObject.Application;
                // Guid.ToString() gives 32 lowercase hex digits with hyphens; this upper-cases
                // them and adds braces, as in "{XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}". The same
                // string is the client id for the panel manager, every button and the module
                // loader.
                AddInCLSID = "{" + typeof(AddInServer).GUID.ToString().ToUpperInvariant() + "}";
                // Must come before any button is constructed, because the CommandButton
                // constructor throws InvalidOperationException while this is null.
                CommandButton.InventorApplication = InventorApp;

                InitializeLoggingConfiguration();
                FlowBrandingStore.EnsureCreated();
                this.LogStartupPhase("Logging initialized");

                string addInDirectory = GetAddInDirectory();
                // Loaded once and used twice: its ConfigurationFolderPath for the licence lookup
                // and its DisabledModuleIds for module loading.
                PropertyToolsConfigurationData configuration = PropertyToolsConfigurationStore.Load();
                // An unreadable version gives an empty string and a release year of 0, and
                // activation carries on with those values.
                string inventorVersion = ReadInventorVersion(out int releaseYear, out string inventorBuild);

                // The release year is set before the licence is loaded and its working state is
                // determined.
                LicenseHelper.SetInventorReleaseYear(releaseYear);
                LicenseInfo license = LicenseHelper.LoadLicense(addInDirectory, configuration.ConfigurationFolderPath);
                LicenseHelper.DetermineWorkingState(license);
                this.LogStartupPhase("Licence checked");

                UpdateManifestService.StartBackgroundRefresh(inventorVersion);

                // Shown only after DetermineWorkingState, because it reads CurrentWorkingState and
                // LastLoadedLicense.
                this.m_splashScreen = new TrialSplashScreen(LicenseHelper.CurrentWorkingState, LicenseHelper.LastLoadedLicense);
                this.m_splashScreen.Show();

                // Telemetry and the kill switch fail open: any failure leaves the features on.
                string installId = LicenseHelper.GetOrCreateInstallId().ToString();
                string userName = TryGetPostHogUserName();
                // The returned task is not awaited, so reporting runs alongside the rest of
                // activation.
                PostHogClient.ReportLicenseCheckedAsync(installId, userName, license, inventorVersion, inventorBuild);
                this.m_killSwitchEvaluationTask = PostHogClient.CheckAddonEnabledAsync(installId, userName, license, inventorVersion, inventorBuild);
                // A WinForms timer ticks on the UI thread, so the kill-switch result is read there
                // and never on the task's own thread.
                this.m_killSwitchEvaluationTimer = new System.Windows.Forms.Timer { Interval = KillSwitchPollIntervalMs };
                this.m_killSwitchEvaluationTimer.Tick += this.KillSwitchEvaluationTimer_Tick;
                this.m_killSwitchEvaluationTimer.Start();

                // Access starts enabled; the kill-switch answer only arrives later, through the
                // polled task.
                this.m_isFeatureAccessEnabled = true;

                this.m_propertyPanelManager = new PropertyPanelManager(InventorApp, AddInCLSID);
                this.m_aboutButton = new AboutButton(AddInCLSID);
                this.m_donationButton = new DonationButton(AddInCLSID);
                this.m_hoverButton = new HoverButton(AddInCLSID);
                this.m_thicknessButton = new ThicknessButton(AddInCLSID);
                // Given to the panel manager only once both tooltip buttons exist.
                this.m_propertyPanelManager.SetTooltipButtons(this.m_hoverButton, this.m_thicknessButton);
                this.m_propertyCopyButton = new PropertyCopyButton(AddInCLSID, this.m_propertyPanelManager);
                this.m_propertyPasteButton = new PropertyPasteButton(AddInCLSID, this.m_propertyPanelManager);
                this.m_propertyPanelManager.SetPropertyPasteButton(this.m_propertyPasteButton);
                this.LogStartupPhase("Panel and buttons created");

                // The callback is assigned in the initializer, before DiscoverAndLoad runs.
                this.m_moduleLoader = new ModuleLoader(InventorApp, AddInCLSID)
                {
                    SuppressDocumentChangeEventsCallback = this.SuppressDocumentChangeEvents
                };
                // Looks in the Modules folder beside this DLL and passes the user's disabled ids
                // and the licence's effective modules for this run.
                this.m_moduleLoader.DiscoverAndLoad(
                    Path.Combine(addInDirectory, "Modules"),
                    configuration.DisabledModuleIds,
                    LicenseHelper.GetEffectiveModulesForRuntime(license),
                    loadSettingsForUnlicensedModules: true);
                this.LogStartupPhase("Modules loaded");

                // Built after loading because it takes the loader's module lists. Saving the
                // settings calls ReloadModuleButtons; the iLogic module rereads its rule file on
                // every GetRibbonButtons call, so a reload picks up saved rules.
                this.m_configurationButton = new ConfigurationButton(
                    AddInCLSID,
                    this.m_propertyPanelManager,
                    this.m_moduleLoader.SettingsModules,
                    this.m_moduleLoader.AllDiscoveredModules,
                    this.m_moduleLoader.NonLicensedModuleIds,
                    disableNonLicensedModuleSettings: true,
                    onConfigSaved: this.ReloadModuleButtons);

                this.WireExpressionPickerProbes();

                // Runs only once every built-in button and the loaded module buttons exist, since
                // the ribbon is built from all of them.
                RibbonSetup.CreateRibbonUI(
                    InventorApp,
                    this.m_configurationButton,
                    this.m_aboutButton,
                    this.m_donationButton,
                    this.m_propertyPanelManager,
                    this.m_hoverButton,
                    this.m_thicknessButton,
                    this.m_propertyCopyButton,
                    this.m_propertyPasteButton,
                    AddInCLSID,
                    this.m_moduleLoader.ModuleButtons);
                // Sets the first enabled state from the current document, which is null when no
                // document is open.
                this.m_moduleLoader.UpdateButtonStates(InventorApp.ActiveDocument);
                this.UpdateHoverAndThicknessAvailability();
                this.LogStartupPhase("Ribbon created");

                // Both timers are only created here; neither is started in this method.
                this.m_deferredModuleButtonRefreshTimer = new System.Windows.Forms.Timer { Interval = DeferredModuleButtonRefreshDelayMs };
                this.m_deferredModuleButtonRefreshTimer.Tick += this.DeferredModuleButtonRefreshTimer_Tick;
                this.m_documentActivityRefreshTimer = new System.Windows.Forms.Timer { Interval = (int)s_documentActivityQuietPeriod.TotalMilliseconds };
                this.m_documentActivityRefreshTimer.Tick += this.DocumentActivityRefreshTimer_Tick;

                this.SubscribeApplicationEvents();
                this.LogStartupPhase("Activate completed");
                // The watchdog task is discarded, so Activate returns without waiting for it.
                _ = this.RunStartupWatchdogAsync();
            }
            catch (Exception exception)
            {
                PropertyToolsLog.WriteAlways(nameof(AddInServer), "Activation failed.", exception);
                MessageBox.Show(
                    "Property-tools activation failed:\n" + exception.Message,
                    "Property-tools Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs the debounced refresh once the quiet period has passed since the last save or
        /// change; activity inside it keeps the timer waiting.
        /// </summary>
        private void DocumentActivityRefreshTimer_Tick(object sender, EventArgs e)
        {
            // The timer interval equals the quiet period, so a refresh can wait up to two periods.
            // With a 1 s period and activity at 0 s and 0.6 s, the tick at 1.0 s sees 0.4 s and
            // returns, and the tick at 2.0 s sees 1.4 s and refreshes.
            if (DateTime.UtcNow - this.m_lastDocumentActivityUtc < s_documentActivityQuietPeriod)
            {
                return;
            }

            // Stopped before the refresh so no further tick repeats it until the timer is started
            // again.
            this.m_documentActivityRefreshTimer?.Stop();
            // The counts are recorded before they are reset; reversing these steps would always
            // record zero.
            this.m_performanceInvestigationState.RecordDeferredDocumentActivityRefresh(this.m_pendingSaveActivityCount, this.m_pendingDocumentChangeActivityCount);
            this.m_pendingSaveActivityCount = 0;
            this.m_pendingDocumentChangeActivityCount = 0;
            this.m_documentActivityRefreshPending = false;
            // The refresh uses the document hint stored with the last activity.
            this.RequestPanelRefresh(EventTimingEnum.kAfter, false, false, this.m_documentActivityDocumentHint);
        }

        /// <summary>
        /// The mirror of Deactivate's removals: the same events, added the same way.
        /// </summary>
        private void SubscribeApplicationEvents()
        {
            // Held in a field so the events object stays referenced while handlers are attached to
            // it.
            this.m_applicationEvents = InventorApp.ApplicationEvents;
            this.m_newDocumentHandler = this.OnNewDocument;
            // ComAwareEventInfo attaches the delegate to the COM event source by the event's name
            // on the interop event interface.
            new ComAwareEventInfo(typeof(ApplicationEventsSink_Event), "OnNewDocument").AddEventHandler(this.m_applicationEvents, this.m_newDocumentHandler);
            this.m_openDocumentHandler = this.OnOpenDocument;
            new ComAwareEventInfo(typeof(ApplicationEventsSink_Event), "OnOpenDocument").AddEventHandler(this.m_applicationEvents, this.m_openDocumentHandler);
            this.m_activateDocumentHandler = this.OnActivateDocument;
            new ComAwareEventInfo(typeof(ApplicationEventsSink_Event), "OnActivateDocument").AddEventHandler(this.m_applicationEvents, this.m_activateDocumentHandler);
            this.m_readyHandler = this.OnReady;
            new ComAwareEventInfo(typeof(ApplicationEventsSink_Event), "OnReady").AddEventHandler(this.m_applicationEvents, this.m_readyHandler);
            this.m_saveDocumentHandler = this.OnSaveDocument;
            new ComAwareEventInfo(typeof(ApplicationEventsSink_Event), "OnSaveDocument").AddEventHandler(this.m_applicationEvents, this.m_saveDocumentHandler);
            this.m_applicationOptionChangeHandler = this.OnApplicationOptionChange;
            new ComAwareEventInfo(typeof(ApplicationEventsSink_Event), "OnApplicationOptionChange").AddEventHandler(this.m_applicationEvents, this.m_applicationOptionChangeHandler);
            // Document changes come through a separate sink object, which calls back into
            // OnDocumentChangeFromSink.
            this.m_documentChangeSink = new DocumentChangeEventSink(this.m_applicationEvents, this.OnDocumentChangeFromSink);

            this.m_uiEvents = InventorApp.UserInterfaceManager.UserInterfaceEvents;
            this.m_environmentChangeHandler = this.OnEnvironmentChange;
            new ComAwareEventInfo(typeof(UserInterfaceEventsSink_Event), "OnEnvironmentChange").AddEventHandler(this.m_uiEvents, this.m_environmentChangeHandler);
            this.m_resetRibbonHandler = this.OnResetRibbonInterface;
            new ComAwareEventInfo(typeof(UserInterfaceEventsSink_Event), "OnResetRibbonInterface").AddEventHandler(this.m_uiEvents, this.m_resetRibbonHandler);

            // The select, preselect and unselect handlers all attach to this one user-input events
            // object.
            this.m_userInputEvents = InventorApp.CommandManager.UserInputEvents;
            this.m_userSelectHandler = this.OnUserInputSelect;
            new ComAwareEventInfo(typeof(UserInputEventsSink_Event), "OnSelect").AddEventHandler(this.m_userInputEvents, this.m_userSelectHandler);
            this.m_userPreSelectHandler = this.OnUserInputPreSelect;
            new ComAwareEventInfo(typeof(UserInputEventsSink_Event), "OnPreSelect").AddEventHandler(this.m_userInputEvents, this.m_userPreSelectHandler);
            this.m_userUnSelectHandler = this.OnUserInputUnSelect;
            new ComAwareEventInfo(typeof(UserInputEventsSink_Event), "OnUnSelect").AddEventHandler(this.m_userInputEvents, this.m_userUnSelectHandler);
        }

        /// <summary>
        /// The folder of this DLL; modules, licence files and the branding file live beside it.
        /// </summary>
        private static string GetAddInDirectory()
        {
            string location = typeof(AddInServer).Assembly.Location;
            // Location is empty when the assembly was not loaded from a file on disk, so the
            // application's base folder is used instead.
            return string.IsNullOrEmpty(location) ? AppContext.BaseDirectory : Path.GetDirectoryName(location);
        }

        /// <summary>
        /// The host's display version ("2026.1"); its year is the release year. Unreadable
        /// versions give an empty string and year 0.
        /// </summary>
        private static string ReadInventorVersion(out int releaseYear, out string build)
        {
            releaseYear = 0;
            build = string.Empty;
            try
            {
                SoftwareVersion version = InventorApp.SoftwareVersion;
                string displayVersion = version.DisplayVersion ?? string.Empty;
                build = version.BuildIdentifier.ToString(CultureInfo.InvariantCulture);
                // Takes the part before the first dot, so "2026.1" gives "2026". An empty display
                // version splits to one empty string.
                string year = displayVersion.Split('.')[0];
                // NumberStyles.None accepts digits only, so a sign or space fails the parse, and a
                // failed TryParse leaves releaseYear at 0.
                int.TryParse(year, NumberStyles.None, CultureInfo.InvariantCulture, out releaseYear);
                return displayVersion;
            }
            catch (Exception exception)
            {
                // The log records the failure, and releaseYear stays at the 0 set at the start.
                PropertyToolsLog.Write(nameof(AddInServer), "Reading the host version failed.", exception);
                return string.Empty;
            }
        }
    }
}
