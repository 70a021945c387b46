using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using Inventor;
using File = System.IO.File;
using Path = System.IO.Path;

namespace PropertyTools.UI
{
    /// <summary>
    /// Manages the PropertyToolsPanel dockable window lifecycle and contents.
    /// </summary>
    internal sealed partial class PropertyPanelManager : IDisposable
    {
        /// <summary>
        /// Maps the spellings true/yes/1 to "true" and false/no/0 to "false" after trimming and
        /// lowercasing; any other value comes back trimmed and lowercased, and null becomes an
        /// empty string. For example " YES " gives "true" and "On" gives "on". TryMatchCategory
        /// runs both the property value and the rule value through this, so different boolean
        /// spellings compare equal.
        /// </summary>
        private static string NormalizeBoolish(string value)
        {
            switch (value?.Trim().ToLowerInvariant())
            {
                case "true":
                case "yes":
                case "1":
                    return "true";
                case "false":
                case "no":
                case "0":
                    return "false";
                default:
                    return value?.Trim().ToLowerInvariant() ?? string.Empty;
            }
        }

        /// <summary>
        /// Writes the message followed by the full state snapshot, so every such log line carries
        /// the same set of fields.
        /// </summary>
        private void LogState(string message)
        {
            PropertyToolsLog.Write(nameof(PropertyPanelManager), message + "; " + GetStateSnapshot());
        }

        /// <summary>
        /// Builds one semicolon-separated line for logging. The window lookups used here return
        /// placeholder text such as "(null)" or "(error)" instead of throwing, so the snapshot can
        /// be taken while the window is missing or broken.
        /// </summary>
        private string GetStateSnapshot()
        {
            string activeDocument = GetSafeDocumentDescription(TryGetActiveDocumentSafe());
            string activeEditDocument = GetSafeDocumentDescription(TryGetActiveEditDocument());
            string lastSelectedDocument = GetSafeDocumentDescription(m_lastSelectedDocument);
            string dockableVisible = TryGetDockableWindowVisibleState();
            string dockableUserClosed = TryGetDockableWindowUserClosedState();

            return
                $"visible={dockableVisible}; " +
                $"userClosed={dockableUserClosed}; " +
                $"preferredVisible={m_preferredVisible}; " +
                $"preferredUserClosed={m_preferredUserClosed}; " +
                $"hasPersistedLayout={m_hasPersistedLayoutState}; " +
                $"suspendCount={m_transitionTracker.DocumentOpenSuspendCount}; " +
                $"waitingForReady={m_transitionTracker.WaitingForReadyAfterOpen}; " +
                $"pendingRefresh={m_pendingRefresh}; " +
                $"pendingApplyTheme={m_pendingApplyTheme}; " +
                $"pendingResetSelection={m_pendingResetSelection}; " +
                $"scope={m_currentScope}; " +
                $"activeDocument={activeDocument}; " +
                $"activeEditDocument={activeEditDocument}; " +
                $"lastSelectedDocument={lastSelectedDocument}; " +
                $"lastTargetKey={m_lastTargetKey}";
        }

        /// <summary>
        /// Prefers the application's active document. If it is null, or reading it throws, falls
        /// back to the active edit document and then to the last active document, so the result can
        /// still be null.
        /// </summary>
        private Document GetMultiSelectMassFormatDocument()
        {
            // Any exception from reading ActiveDocument is swallowed here and handled as if there
            // were no active document.
            try
            {
                if (m_inventorApp?.ActiveDocument != null)
                {
                    return m_inventorApp.ActiveDocument;
                }
            }
            catch
            {
            }

            return TryGetActiveEditDocument() ?? m_lastActiveDocument;
        }

        /// <summary>
        /// With multi-select info present, every document in it is updated (null entries are
        /// skipped) and the single resolved target is never consulted. Otherwise only the current
        /// target's document is updated. When that target has no document, the method returns
        /// without refreshing. Failures are logged and shown to the user, not rethrown.
        /// </summary>
        private void OnUpdateMassRequested(object sender, EventArgs e)
        {
            try
            {
                if (m_lastMultiSelectInfo != null)
                {
                    foreach (var doc in m_lastMultiSelectInfo.Documents)
                        doc?.Update();
                    RefreshPanel();
                    return;
                }
                var target = ResolveCurrentTarget();
                if (target.Document == null) return;
                target.Document.Update();
                RefreshPanel();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(PropertyPanelManager), "Update mass failed.", ex);
                MessageBox.Show(
                    "Update mass failed:\n" + ex.Message,
                    "Flow",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns early when the button definition does not exist yet. The source bitmap is loaded
        /// once and cached. If loading fails, the field stays null, so the next call tries again.
        /// </summary>
        internal void RefreshToggleButtonAppearance()
        {
            if (m_toggleButtonDef == null)
            {
                return;
            }

            if (m_toggleButtonSourceImage == null)
            {
                m_toggleButtonSourceImage = ThemeImageHelper.LoadResourceBitmap("PropEdit.png");
            }

            if (m_toggleButtonSourceImage == null)
            {
                return;
            }

            // Both icon sizes are tinted with the current ribbon icon color, so calling this again
            // after a theme change recolors the button.
            var iconColor = ThemeHelper.GetRibbonIconColor(m_inventorApp);
            // The using blocks dispose the 16 px and 32 px tinted bitmaps when the block ends,
            // after they have been converted for the button definition.
            using (var small = ThemeImageHelper.CreateThemedBitmap(m_toggleButtonSourceImage, 16, iconColor, false))
            using (var large = ThemeImageHelper.CreateThemedBitmap(m_toggleButtonSourceImage, 32, iconColor, false))
            {
                m_toggleButtonDef.StandardIcon = PictureDispConverter.ToIPictureDisp(small);
                m_toggleButtonDef.LargeIcon = PictureDispConverter.ToIPictureDisp(large);
            }
        }

        /// <summary>
        /// Builds the dockable window and its hosted panel control on demand.
        /// </summary>
        internal void EnsureDockableWindowCreated()
        {
            // Creation is skipped only when both the window and the control exist. If either is
            // missing, CreateDockableWindow runs again, reuses a host window already registered
            // under the internal name, and builds a control only when none exists.
            if (m_dockableWindow != null && m_panelControl != null)
            {
                return;
            }

            CreateDockableWindow();
            PropertyToolsLog.Write(
                nameof(PropertyPanelManager),
                "EnsureDockableWindowCreated completed.");
        }

        /// <summary>
        /// Every exception in this method, from window lookup through the final refresh, ends in
        /// the outer catch. Fields set before the failure keep their values.
        /// </summary>
        private void CreateDockableWindow()
        {
            try
            {
                DockableWindows dws = m_inventorApp.UserInterfaceManager.DockableWindows;

                bool reusedExistingWindow = false;
                // Indexing the host collection by internal name throws when no such window exists.
                // The catch treats that as "not found" and adds a new window with the client id,
                // internal name and title. An exception from Add itself reaches the outer catch.
                try
                {
                    m_dockableWindow = dws[DockWndInternalName];
                    reusedExistingWindow = true;
                }
                catch
                {
                    m_dockableWindow = dws.Add(
                        m_clientId,
                        DockWndInternalName,
                        m_panelTitle);
                }

                LogDockableWindowState(reusedExistingWindow
                    ? "Using existing dockable window instance"
                    : "Created new dockable window instance");

                // Event handlers are wired only when a new control is built, so a control reused
                // on a new or existing window is not subscribed a second time.
                if (m_panelControl == null)
                {
                    m_panelControl = new PropertyPanelControl();
                    // Panel controls can be recreated across dockable-window lifecycles.
                    // Reset cached colors so this fresh control gets an initial explicit theme pass.
                    m_lastAppliedPanelColors = null;
                    m_panelControl.LabelColumnWidthChanged += OnLabelColumnWidthChanged;
                    m_panelControl.UpdateRequested += OnUpdateRequested;
                    m_panelControl.ApplyRequested += OnApplyRequested;
                    m_panelControl.ScopeChanged += OnScopeChanged;
                    m_panelControl.UpdateMassRequested += OnUpdateMassRequested;
                    m_panelControl.ShowPreviewChanged += OnShowPreviewChanged;
                    m_panelControl.ShowDocumentCategoryChanged += OnShowDocumentCategoryChanged;
                    m_panelControl.HideScrollbarChanged += OnHideScrollbarChanged;
                    m_panelControl.ApplyPropertiesAutomaticallyChanged += OnApplyPropertiesAutomaticallyChanged;
                    m_panelControl.AllowScrollWheelInListsChanged += OnAllowScrollWheelInListsChanged;
                    m_panelControl.UseScopePillChanged += OnUseScopePillChanged;
                    m_panelControl.UseCategoryColorsForScopePillChanged += OnUseCategoryColorsForScopePillChanged;
                    m_panelControl.ConfigurePropertiesRequested += OnConfigurePropertiesRequested;
                    m_panelControl.PropertiesCopyRequested += OnPropertiesCopyRequested;
                    m_panelControl.PropertiesPasteRequested += OnPropertiesPasteRequested;
                    m_panelControl.OpenIPropertiesRequested += OnOpenIPropertiesRequested;
                    // The probes and callbacks are delegates that the control calls later, so each
                    // call reads the manager's state at that moment, not the state when wiring
                    // happened.
                    m_panelControl.CanCopyPropertiesProbe = () => CanCopyPropertiesFromCurrentTarget();
                    m_panelControl.HasPropertiesCacheProbe = () => HasCopyPasteCache;
                    m_panelControl.ExpressionPickerSource = EnumerateCurrentTargetPropertyEntries;
                    m_panelControl.InventorMainWindowProbe = m_inventorMainWindowProbe;
                    m_panelControl.AutoSizeProbe = m_autoSizeProbe;
                    m_panelControl.RunAutoSizeCallback = m_runAutoSizeCallback;
                    m_panelControl.DeactivateAutoSizeCallback = m_deactivateAutoSizeCallback;
                    // Creates the control before its Handle is handed to the dockable window
                    // below.
                    m_panelControl.CreateControl();

                    // Load persisted toggle states
                    try
                    {
                        // Configuration is read only for a newly built control. Null lists become
                        // empty arrays so later lookups can iterate without null checks, and
                        // missing tooltip group names fall back to "Default properties".
                        var cfg = PropertyToolsConfigurationStore.Load();
                        m_panelControl.ShowDebugGroups = cfg.ShowDebugPropertyPanelGroups;
                        m_allowEditingReadOnlyFiles = cfg.AllowEditingReadOnlyFiles;
                        m_propertyDefinitions = cfg.PropertyDefinitions ?? Array.Empty<PropertyPanelPropertyDefinition>();
                        m_listDefinitions = cfg.ListDefinitions ?? Array.Empty<PropertyPanelListDefinition>();
                        m_categoryDefinitions = cfg.DocumentCategories ?? Array.Empty<DocumentCategoryDefinition>();
                        m_propertyPanelGroups = cfg.PropertyPanelGroups ?? Array.Empty<PropertyPanelGroupDefinition>();
                        m_hoverTooltipGroupName = cfg.HoverPropertyGroup ?? "Default properties";
                        m_hoverTooltipGroupId = cfg.HoverPropertyGroupId;
                        m_hoverShowThumbnail = cfg.HoverShowThumbnail;
                        m_thicknessTooltipGroupName = cfg.ThicknessPropertyGroup ?? "Default properties";
                        m_thicknessTooltipGroupId = cfg.ThicknessPropertyGroupId;
                        m_thicknessShowThumbnail = cfg.ThicknessShowThumbnail;
                        m_panelControl.AllowEditingReadOnlyFiles = cfg.AllowEditingReadOnlyFiles;
                        m_panelControl.RelaxMandatoryOnMultiSelect = cfg.RelaxMandatoryOnMultiSelect;
                        m_panelControl.RelaxMandatoryOnSingleComponent = cfg.RelaxMandatoryOnSingleComponent;
                        ApplyPersistedPanelOptions();
                    }
                    catch (Exception cfgEx)
                    {
                        PropertyToolsLog.Write(nameof(PropertyPanelManager), "PropertyPanelManager initial config load failed.", cfgEx);
                    }
                }

                // Title and caption are set on every pass, including when an existing host window
                // is reused.
                m_dockableWindow.Title = m_panelTitle;
                m_dockableWindow.Caption = m_panelTitle;
                // Attaches the control's native handle as the window's child, then enforces a
                // minimum size of 350 by 220.
                m_dockableWindow.AddChild(m_panelControl.Handle);
                m_dockableWindow.SetMinimumSize(350, 220);
                LogDockableWindowState("Dockable window child handle attached and minimum size applied");

                // Respect the current user state first; new windows only apply saved layout.
                UpdateDockableWindowVisibility();
                LogDockableWindowState("UpdateDockableWindowVisibility completed during dockable-window creation");

                // Theme and content are applied only after the handle is attached and visibility
                // has been decided.
                ApplyCurrentTheme();
                RefreshPanel();
            }
            catch (Exception ex)
            {
                // The error is logged and shown but not rethrown, so EnsureDockableWindowCreated
                // returns normally after a failed creation.
                PropertyToolsLog.Write(nameof(PropertyPanelManager), "PropertyPanelManager initialization failed.", ex);
                MessageBox.Show(
                    "Flow could not create the property editor panel.\n" +
                    ex.Message,
                    "Flow",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Flips visibility based on what the host reports now, and stores the result as the user's
        /// preference. Showing sets preferredVisible true and preferredUserClosed false, hiding
        /// does the reverse. hasPersistedLayoutState becomes true, so later
        /// UpdateDockableWindowVisibility calls honor this choice instead of the default of
        /// visible. Errors are shown but not logged.
        /// </summary>
        private void OnToggleExecute(NameValueMap context)
        {
            try
            {
                EnsureDockableWindowCreated();
                if (m_dockableWindow != null)
                {
                    bool make = !m_dockableWindow.Visible;
                    m_preferredVisible = make;
                    m_preferredUserClosed = !make;
                    m_hasPersistedLayoutState = true;
                    m_dockableWindow.Visible = make;
                    // Reads Visible back from the host instead of trusting `make`, so polling,
                    // theming and refresh start only when the host actually shows the window.
                    if (m_dockableWindow.Visible)
                    {
                        StartPollingTimer();
                        ApplyCurrentTheme();
                        RefreshPanel();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Toggle panel failed:\n" + ex.Message,
                    "Flow",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns false without touching the window when there is no window, refresh is suspended,
        /// or a persisted preference says hidden or closed. Otherwise it runs
        /// UpdateDockableWindowVisibility and reports whether the window is now visible. For
        /// example, with no persisted layout and a hidden window, shouldBeVisible is true, the
        /// window is shown, polling starts, the panel refreshes and the result is true.
        /// </summary>
        private bool TryRestoreDockableWindowVisibility()
        {
            // Runs first so a contradictory preferred pair of visible plus user-closed does not
            // block the restore through the preferredUserClosed test below.
            NormalizePreferredVisibilityState();

            if (m_dockableWindow == null ||
                IsRefreshSuspended ||
                (m_hasPersistedLayoutState && (!m_preferredVisible || m_preferredUserClosed)))
            {
                return false;
            }

            bool wasVisible = m_dockableWindow.Visible;
            UpdateDockableWindowVisibility();

            // Only a change from hidden to visible restarts polling and refreshes. A window that
            // was already visible returns true without those side effects.
            if (!wasVisible && m_dockableWindow.Visible)
            {
                LogState("Dockable window visibility restored after a transient hide.");
                StartPollingTimer();
                RefreshPanel();
                return true;
            }

            return m_dockableWindow.Visible;
        }

        /// <summary>
        /// Reads the host's Visible and UserClosed flags and syncs the preferences from them. It
        /// then writes Visible only if the preferences disagree with what the host shows.
        /// </summary>
        private void UpdateDockableWindowVisibility()
        {
            if (m_dockableWindow == null) return;
            NormalizePreferredVisibilityState();

            bool currentVisible;
            // Either read returns false when the host raises that one COM error code. Any other
            // exception propagates to the caller.
            bool visibleReadable = TryGetDockableWindowVisible(out currentVisible);

            bool userClosedReadable = TryGetDockableWindowUserClosed(out var currentUserClosed);

            // The preferences are synced only when both flags could be read. A window that the
            // host reports as hidden and user-closed overrides the stored preference and is marked
            // as persisted, so later calls keep it hidden.
            if (visibleReadable && userClosedReadable)
            {
                // If Inventor explicitly closed the window, sync our state.
                if (!currentVisible && currentUserClosed)
                {
                    m_preferredVisible = false;
                    m_preferredUserClosed = true;
                    m_hasPersistedLayoutState = true;
                }
            }

            // Without persisted state the panel defaults to visible. With persisted state it is
            // visible only when preferred visible and not user-closed. For example, persisted
            // true, preferredVisible true and preferredUserClosed false give true.
            bool shouldBeVisible = !m_hasPersistedLayoutState ||
                                   (m_preferredVisible && !m_preferredUserClosed);

            // When Visible could not be read, nothing is written, so an unreadable window is left
            // as it is.
            if (visibleReadable && currentVisible != shouldBeVisible)
            {
                LogState(
                    $"Dockable window visibility change requested. shouldBeVisible={shouldBeVisible}");
                m_dockableWindow.Visible = shouldBeVisible;
            }
        }

        /// <summary>
        /// Combines the window's own geometry and docking details with the general state snapshot
        /// in one log line.
        /// </summary>
        private void LogDockableWindowState(string message)
        {
            PropertyToolsLog.Write(
                nameof(PropertyPanelManager),
                $"{message}; {GetDockableWindowSnapshot()}; {GetStateSnapshot()}");
        }

        /// <summary>
        /// Changes only the contradictory pair preferredVisible true and preferredUserClosed true.
        /// It clears user-closed so that visible wins. The log is written before clearing, so it
        /// records the stale pair.
        /// </summary>
        private void NormalizePreferredVisibilityState()
        {
            if (!m_preferredVisible || !m_preferredUserClosed)
            {
                return;
            }

            PropertyToolsLog.Write(
                nameof(PropertyPanelManager),
                "Clearing stale preferred user-closed flag while panel is preferred visible.; " + GetStateSnapshot());
            m_preferredUserClosed = false;
        }

        /// <summary>
        /// Gives a single placeholder when there is no window. Otherwise it joins the customized,
        /// docking and bounds lookups, each of which degrades to placeholder text.
        /// </summary>
        private string GetDockableWindowSnapshot()
        {
            if (m_dockableWindow == null)
            {
                return "dockableWindow=(null)";
            }

            string isCustomized = TryGetDockableWindowIsCustomizedState();
            string dockingState = TryGetDockableWindowDockingState();
            string bounds = TryGetDockableWindowBoundsState();

            return
                $"dockableWindowIsCustomized={isCustomized}; " +
                $"dockableWindowDockingState={dockingState}; " +
                $"dockableWindowBounds={bounds}";
        }

        /// <summary>
        /// Catches any exception, logs it and returns "(error)", so a snapshot never throws because
        /// of this property.
        /// </summary>
        private string TryGetDockableWindowIsCustomizedState()
        {
            if (m_dockableWindow == null)
            {
                return "(null)";
            }

            try
            {
                return m_dockableWindow.IsCustomized.ToString();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(
                    nameof(PropertyPanelManager),
                    "Dockable window IsCustomized lookup failed.",
                    ex);
                return "(error)";
            }
        }

        /// <summary>
        /// Same pattern as the customized lookup. The docking state enum is rendered by name, and
        /// any failure becomes "(error)" after being logged.
        /// </summary>
        private string TryGetDockableWindowDockingState()
        {
            if (m_dockableWindow == null)
            {
                return "(null)";
            }

            try
            {
                return m_dockableWindow.DockingState.ToString();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(
                    nameof(PropertyPanelManager),
                    "Dockable window docking-state lookup failed.",
                    ex);
                return "(error)";
            }
        }

        /// <summary>
        /// Returns "(unavailable)" when there is no window or the host raises that one COM error
        /// code. Any other exception from the bounds read passes through to the caller.
        /// </summary>
        private string TryGetDockableWindowBoundsState()
        {
            if (!TryGetDockableWindowBounds(out int left, out int top, out int width, out int height))
            {
                return "(unavailable)";
            }

            return $"left={left}, top={top}, width={width}, height={height}";
        }

        /// <summary>
        /// String form for logging. Any exception is logged and reported as "(error)", unlike
        /// TryGetDockableWindowVisible, which lets other exceptions through.
        /// </summary>
        private string TryGetDockableWindowVisibleState()
        {
            if (m_dockableWindow == null)
            {
                return "(null)";
            }

            try
            {
                return m_dockableWindow.Visible.ToString();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(
                    nameof(PropertyPanelManager),
                    "Dockable window visible-state lookup failed.",
                    ex);
                return "(error)";
            }
        }

        /// <summary>
        /// Catches only a COMException with that one error code and returns false with visible left
        /// false. Callers must check the return value before trusting the out value.
        /// </summary>
        private bool TryGetDockableWindowVisible(out bool visible)
        {
            visible = false;
            if (m_dockableWindow == null)
            {
                return false;
            }

            try
            {
                visible = m_dockableWindow.Visible;
                return true;
            }
            catch (System.Runtime.InteropServices.COMException comEx) when (comEx.ErrorCode == unchecked((int)0x80004005))
            {
                return false;
            }
        }

        /// <summary>
        /// String form for logging. Any exception is logged and turned into "(error)" instead of
        /// propagating.
        /// </summary>
        private string TryGetDockableWindowUserClosedState()
        {
            if (m_dockableWindow == null)
            {
                return "(null)";
            }

            try
            {
                return m_dockableWindow.UserClosed.ToString();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(
                    nameof(PropertyPanelManager),
                    "Dockable window user-closed lookup failed.",
                    ex);
                return "(error)";
            }
        }

        /// <summary>
        /// Same contract as TryGetDockableWindowVisible: false with userClosed false for a missing
        /// window or that one COM error code, and other exceptions propagate.
        /// </summary>
        private bool TryGetDockableWindowUserClosed(out bool userClosed)
        {
            userClosed = false;
            if (m_dockableWindow == null)
            {
                return false;
            }

            try
            {
                userClosed = m_dockableWindow.UserClosed;
                return true;
            }
            catch (System.Runtime.InteropServices.COMException comEx) when (comEx.ErrorCode == unchecked((int)0x80004005))
            {
                return false;
            }
        }

        /// <summary>
        /// All four outputs are zeroed first, so on a false return they read 0. A failure on any
        /// one of the four reads discards the whole result.
        /// </summary>
        private bool TryGetDockableWindowBounds(out int left, out int top, out int width, out int height)
        {
            left = 0;
            top = 0;
            width = 0;
            height = 0;
            if (m_dockableWindow == null)
            {
                return false;
            }

            try
            {
                left = m_dockableWindow.Left;
                top = m_dockableWindow.Top;
                width = m_dockableWindow.Width;
                height = m_dockableWindow.Height;
                return true;
            }
            catch (System.Runtime.InteropServices.COMException comEx) when (comEx.ErrorCode == unchecked((int)0x80004005))
            {
                return false;
            }
        }

        /// <summary>
        /// Matches a real document by passing no virtual definition.
        /// </summary>
        private DocumentCategoryDefinition TryMatchCategory(Document document)
        {
            return TryMatchCategory(document, null);
        }

        /// <summary>
        /// Uses the category list loaded from configuration; a null list yields no match.
        /// </summary>
        private DocumentCategoryDefinition TryMatchCategory(
            Document document,
            object virtualDefinition)
        {
            return TryMatchCategory(m_categoryDefinitions, document, virtualDefinition);
        }

        /// <summary>
        /// Checks categories in list order, and the first category whose every rule holds is
        /// returned. A category with no rules never matches, and null is returned when nothing
        /// matches. For example, with [A: extension Is ipt, B: sub-type Is Sheet metal], a
        /// sheet-metal part returns A, because A comes first.
        /// </summary>
        internal static DocumentCategoryDefinition TryMatchCategory(
            IReadOnlyList<DocumentCategoryDefinition> categoryDefinitions,
            Document document,
            object virtualDefinition)
        {
            if (categoryDefinitions == null) return null;

            bool isVirtual = virtualDefinition != null;

            foreach (var category in categoryDefinitions)
            {
                if (category.Rules == null || category.Rules.Count == 0) continue;
                // A category counts as virtual-only when any rule has source type Special or
                // Document sub-type, value Virtual and operator Is. Source types are compared with
                // exact case, while value and operator ignore case.
                bool ruleIsVirtual = category.Rules.Exists(r =>
                    (r.SourceType == "Special" || r.SourceType == "Document sub-type") &&
                    string.Equals(r.Value, "Virtual", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(r.Operator, "Is", StringComparison.OrdinalIgnoreCase));

                // Virtual components are tested only against virtual-only categories and real
                // documents only against the rest. A real document that is null matches nothing.
                if (ruleIsVirtual && !isVirtual) continue;
                if (!ruleIsVirtual && isVirtual) continue;
                if (!isVirtual && document == null) continue;

                bool allMatch = true;
                foreach (var rule in category.Rules)
                {
                    bool ruleMatched = false;

                    // This check comes before the sub-type branch below, so "Virtual" is judged
                    // here with its operator. A category using "Is not Virtual" was already
                    // skipped for virtual components, and here it passes for real documents.
                    if ((rule.SourceType == "Special" ||
                         rule.SourceType == "Document sub-type") &&
                        string.Equals(rule.Value, "Virtual", StringComparison.OrdinalIgnoreCase))
                    {
                        // Any operator other than "Is", compared without regard to case, inverts
                        // the result.
                        ruleMatched = string.Equals(rule.Operator, "Is", StringComparison.OrdinalIgnoreCase)
                            ? isVirtual
                            : !isVirtual;
                    }
                    else if (rule.SourceType == "File extension")
                    {
                        // A virtual component has no file, so it passes every extension rule
                        // whatever the operator.
                        if (isVirtual)
                        {
                            ruleMatched = true;
                        }
                        else
                        {
                            // The extension is taken without its dot and lowercased, so
                            // "Bracket.IPT" gives "ipt". When the file name has no extension, the
                            // document type supplies one below, and unknown types give an empty
                            // string.
                            string extension = System.IO.Path.GetExtension(document.FullFileName)?.TrimStart('.').ToLowerInvariant() ?? "";
                            if (string.IsNullOrWhiteSpace(extension))
                            {
                                switch (document.DocumentType)
                                {
                                    case DocumentTypeEnum.kPartDocumentObject: extension = "ipt"; break;
                                    case DocumentTypeEnum.kAssemblyDocumentObject: extension = "iam"; break;
                                    case DocumentTypeEnum.kDrawingDocumentObject: extension = "idw"; break;
                                    case DocumentTypeEnum.kPresentationDocumentObject: extension = "ipn"; break;
                                    default: extension = ""; break;
                                }
                            }

                            // The rule value "idw/dwg" accepts either extension, compared with
                            // exact case against the rule text. Any other value is compared
                            // case-insensitively, so rule "dwg" against extension "dwg" matches.
                            bool extMatches = rule.Value == "idw/dwg"
                                ? (extension == "idw" || extension == "dwg")
                                : string.Equals(extension, rule.Value, StringComparison.OrdinalIgnoreCase);

                            // As with the virtual check, every operator except "Is" negates the
                            // extension match.
                            ruleMatched = string.Equals(rule.Operator, "Is", StringComparison.OrdinalIgnoreCase)
                                ? extMatches
                                : !extMatches;
                        }
                    }
                    else if (rule.SourceType == "Property" || rule.SourceType == "iProperty")
                    {
                        // Searches property sets in their order and takes the first property whose
                        // name matches without regard to case. A VirtualComponentDefinition is
                        // searched for virtual components. Otherwise the document is searched when
                        // it is not null.
                        string valueStr = string.Empty;
                        bool found = false;
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(rule.PropertyName))
                            {
                                var vdef = isVirtual ? virtualDefinition as VirtualComponentDefinition : null;
                                if (vdef != null)
                                {
                                    foreach (PropertySet ps in vdef.PropertySets)
                                    {
                                        foreach (Property p in ps)
                                        {
                                            if (string.Equals(p.Name, rule.PropertyName, StringComparison.OrdinalIgnoreCase))
                                            {
                                                object v = p.Value;
                                                // Booleans become "True" or "False" here and are
                                                // normalized to lowercase later. A null value
                                                // becomes an empty string but still counts as found.
                                                valueStr = v is bool ? ((bool)v).ToString() : (v?.ToString() ?? "");
                                                found = true;
                                                break;
                                            }
                                        }
                                        if (found) break;
                                    }
                                }
                                else if (document != null)
                                {
                                    foreach (PropertySet ps in document.PropertySets)
                                    {
                                        foreach (Property p in ps)
                                        {
                                            if (string.Equals(p.Name, rule.PropertyName, StringComparison.OrdinalIgnoreCase))
                                            {
                                                object v = p.Value;
                                                valueStr = v is bool ? ((bool)v).ToString() : (v?.ToString() ?? "");
                                                found = true;
                                                break;
                                            }
                                        }
                                        if (found) break;
                                    }
                                }
                            }
                        }
                        catch { }

                        // Both sides are normalized before comparing. A property value of True
                        // against rule value "yes" gives "true" equal to "true". A missing
                        // property compares as an empty string, so rule value "" with the default
                        // operator matches it.
                        bool isEqual = string.Equals(NormalizeBoolish(valueStr), NormalizeBoolish(rule.Value), StringComparison.OrdinalIgnoreCase);

                        // The operator is matched with exact case in this branch, and any operator
                        // not listed behaves like "Is".
                        switch (rule.Operator)
                        {
                            case "Exists": ruleMatched = found; break;
                            case "Do not exist": ruleMatched = !found; break;
                            case "Is not": ruleMatched = !isEqual; break;
                            default: ruleMatched = isEqual; break;
                        }
                    }
                    else if (rule.SourceType == "Document sub-type" || rule.SourceType == "Special")
                    {
                        if (!isVirtual && document != null)
                        {
                            bool subtypeMatches = false;
                            try
                            {
                                // A value not listed leaves subtypeMatches false, so "Is" fails
                                // and any other operator passes. An exception from the component
                                // definition is swallowed and also counts as no match.
                                switch (rule.Value)
                                {
                                    case "Sheet metal":
                                        subtypeMatches = (document as PartDocument)?.ComponentDefinition is SheetMetalComponentDefinition;
                                        break;
                                    case "Weldment assembly":
                                        subtypeMatches = (document as AssemblyDocument)?.ComponentDefinition is WeldmentComponentDefinition;
                                        break;
                                    case "Content Center part":
                                        subtypeMatches = (document as PartDocument)?.ComponentDefinition?.IsContentMember == true;
                                        break;
                                }
                            }
                            catch { }

                            ruleMatched = string.Equals(rule.Operator, "Is", StringComparison.OrdinalIgnoreCase)
                                ? subtypeMatches
                                : !subtypeMatches;
                        }
                    }

                    // The first failing rule ends the checks for this category, and the search
                    // moves on to the next one.
                    if (!ruleMatched)
                    {
                        allMatch = false;
                        break;
                    }
                }

                if (allMatch) return category;
            }

            return null;
        }

        /// <summary>
        /// Returns an empty string when no category list is loaded, and "Other" when a list exists
        /// but no category matches. The configuration load turns a missing list into an empty one,
        /// so that case gives "Other".
        /// </summary>
        private string ResolveDocumentCategory(Document document, object virtualDefinition = null)
        {
            if (m_categoryDefinitions == null) return string.Empty;

            return TryMatchCategory(document, virtualDefinition)?.Name ?? "Other";
        }

        /// <summary>
        /// Returns an empty list unless a category matches, it names at least two groups, and group
        /// and property definitions exist. The category's groups are walked in order, and each
        /// group counts the properties it can show. Groups that show nothing are dropped.
        /// </summary>
        private IReadOnlyList<PropertyGroupRenderInfo> ResolveConfiguredPropertyGroups(
            Document document,
            object virtualDefinition = null,
            PropertyPanelReadContext readContext = null)
        {
            DocumentCategoryDefinition category = TryMatchCategory(document, virtualDefinition);
            if (category == null ||
                category.GroupIds.Count < 2 ||
                m_propertyPanelGroups == null ||
                m_propertyPanelGroups.Count == 0 ||
                m_propertyDefinitions == null)
            {
                return Array.Empty<PropertyGroupRenderInfo>();
            }

            // A read context is created only when the caller supplies none, so callers that render
            // several things can share one.
            readContext ??= CreatePropertyPanelReadContext();

            var groupsById = new Dictionary<int, PropertyPanelGroupDefinition>(m_propertyPanelGroups.Count);
            foreach (PropertyPanelGroupDefinition group in m_propertyPanelGroups)
            {
                // If group ids repeat in configuration, the later definition replaces the earlier
                // one.
                groupsById[group.Id] = group;
            }

            var result = new List<PropertyGroupRenderInfo>(category.GroupIds.Count);
            var assignedPropertyIds = new HashSet<int>();

            foreach (int groupId in category.GroupIds)
            {
                // Group ids in the category that have no definition are skipped silently.
                if (!groupsById.TryGetValue(groupId, out PropertyPanelGroupDefinition groupDef))
                {
                    continue;
                }

                int visibleCount = 0;
                foreach (int propId in groupDef.PropertyIds)
                {
                    // A property id is claimed before its definition and visibility are checked. A
                    // property hidden in its first group is therefore still claimed and is not
                    // counted in any later group.
                    if (!assignedPropertyIds.Add(propId))
                    {
                        // Keep each property in its first assigned group to avoid
                        // duplicate rendering and cross-group data collisions.
                        continue;
                    }

                    if (!readContext.GroupSelectableDefinitionsById.TryGetValue(propId, out PropertyPanelPropertyDefinition def))
                    {
                        continue;
                    }

                    if (!ShouldDisplayConfiguredProperty(document, def, readContext))
                    {
                        continue;
                    }

                    visibleCount++;
                }

                // Example: category groups [1, 2, 3], group 1 holding {10, 11}, group 2 holding
                // {11, 12} and group 3 holding nothing, with all properties displayable. Group 1
                // counts 2, group 2 counts only 12 for 1, and group 3 is dropped, so two entries
                // are returned.
                if (visibleCount > 0)
                {
                    result.Add(new PropertyGroupRenderInfo(groupDef.Name, groupDef.CollapsedByDefault, visibleCount));
                }
            }

            // Two-group layout requirement: caller must fall back to single-group mode.
            if (result.Count < 2)
            {
                return new List<PropertyGroupRenderInfo>();
            }

            return result;
        }
    }
}
