/*
 * Manages the dockable property panel: it loads settings into fields, pushes them to the tooltip
 * buttons and panel control, and keeps the panel in step with the Inventor document or selection
 * being edited. A timer tick checks panel visibility and any suspended or deferred refresh, then
 * polls for a change of target. A change of document or target key first auto-applies pending
 * edits to the loaded target, then calls RefreshPanel, which resolves the target and reads its
 * thumbnail, mass, properties and groups into one PropertyPanelValues. Edits flow back through
 * ApplyPanelChangesToTarget, which either applies configured rows (single or multi-select) or, in
 * debug-groups mode, only the description.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Inventor;
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using PropertyTools.Commands;

namespace PropertyTools.UI
{
    internal sealed partial class PropertyPanelManager : IDisposable
    {
        /// <summary>
        /// Tears down in dependency order: the timer is stopped first so no tick can reach a
        /// half-disposed control, then button and control subscriptions are removed, and cached
        /// images are disposed.
        /// </summary>
        public void Dispose()
        {
            m_refreshTimer.Stop();
            m_refreshTimer.Tick -= OnRefreshTimerTick;
            m_refreshTimer.Dispose();

            // The handler is removed only when both the definition and the handler exist; nulling
            // it makes a repeated call skip this block.
            if (m_toggleButtonDef != null && m_toggleHandler != null)
            {
                ((ButtonDefinitionSink_Event)m_toggleButtonDef).OnExecute -= m_toggleHandler;
                m_toggleHandler = null;
            }

            if (m_panelControl != null)
            {
                // Every handler this manager attached to the control is detached before the
                // control is disposed, so the control holds no delegates that call back into the
                // manager.
                m_panelControl.LabelColumnWidthChanged -= OnLabelColumnWidthChanged;
                m_panelControl.UpdateRequested -= OnUpdateRequested;
                m_panelControl.ApplyRequested -= OnApplyRequested;
                m_panelControl.ScopeChanged -= OnScopeChanged;
                m_panelControl.UpdateMassRequested -= OnUpdateMassRequested;
                m_panelControl.ShowPreviewChanged -= OnShowPreviewChanged;
                m_panelControl.ShowDocumentCategoryChanged -= OnShowDocumentCategoryChanged;
                m_panelControl.HideScrollbarChanged -= OnHideScrollbarChanged;
                m_panelControl.ApplyPropertiesAutomaticallyChanged -= OnApplyPropertiesAutomaticallyChanged;
                m_panelControl.AllowScrollWheelInListsChanged -= OnAllowScrollWheelInListsChanged;
                m_panelControl.UseScopePillChanged -= OnUseScopePillChanged;
                m_panelControl.UseCategoryColorsForScopePillChanged -= OnUseCategoryColorsForScopePillChanged;
                m_panelControl.ConfigurePropertiesRequested -= OnConfigurePropertiesRequested;
                m_panelControl.PropertiesCopyRequested -= OnPropertiesCopyRequested;
                m_panelControl.PropertiesPasteRequested -= OnPropertiesPasteRequested;
                m_panelControl.OpenIPropertiesRequested -= OnOpenIPropertiesRequested;
                // The probes are delegates that point back into this manager; clearing them drops
                // those references along with the event handlers.
                m_panelControl.CanCopyPropertiesProbe = null;
                m_panelControl.HasPropertiesCacheProbe = null;
                m_panelControl.Dispose();
                m_panelControl = null;
            }

            // The thumbnail is owned here: RefreshPanel disposes and replaces it whenever the
            // target key changes.
            m_cachedThumbnail?.Dispose();
            m_cachedThumbnail = null;
            m_toggleButtonSourceImage?.Dispose();
            m_toggleButtonSourceImage = null;
            // The dockable window is only dereferenced, not disposed, by this method.
            m_dockableWindow = null;
        }

        /// <summary>
        /// Returns the folder of the executing assembly, falling back to AppContext.BaseDirectory
        /// when GetDirectoryName yields null.
        /// </summary>
        private static string GetAddInDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppContext.BaseDirectory;
        }

        /// <summary>
        /// Reads the panel title from the configuration, else <see cref="DefaultDockWndTitle"/>.
        /// </summary>
        private static string LoadPanelTitle()
        {
            // Only I/O, access, XML and invalid-operation failures are logged and turned into the
            // default title; any other exception type propagates to the caller. A stored title of
            // "  Parts  " becomes "Parts", and a blank or whitespace title gives
            // DefaultDockWndTitle.
            try
            {
                PropertyToolsConfigurationData configuration = PropertyToolsConfigurationStore.Load();
                return string.IsNullOrWhiteSpace(configuration.PropertyPanelTitle)
                    ? DefaultDockWndTitle
                    : configuration.PropertyPanelTitle.Trim();
            }
            catch (IOException exception)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "PropertyPanelManager config read failed.", exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "PropertyPanelManager config read failed.", exception);
            }
            catch (System.Xml.XmlException exception)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "PropertyPanelManager config read failed.", exception);
            }
            catch (InvalidOperationException exception)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "PropertyPanelManager config read failed.", exception);
            }

            return DefaultDockWndTitle;
        }

        /// <summary>
        /// Maps a configured tooltip group to the (Name, DisplayName) pairs the hover and thickness
        /// buttons show. It looks the group up by id first and falls back to a case-insensitive
        /// name match. It returns null for the default group, for an unknown group, or for a group
        /// whose ids all miss the selectable definitions, so callers get either a non-empty list or
        /// null.
        /// </summary>
        private IReadOnlyList<(string Name, string DisplayName)> ResolveTooltipGroup(
            int? groupId,
            string groupName)
        {
            // Built anew from m_propertyDefinitions on each call, so the result reflects whatever
            // definitions ApplyConfiguration last stored.
            IReadOnlyList<PropertyPanelPropertyDefinition> selectableDefinitions =
                SpecialPropertyCatalog.CreateGroupSelectablePropertyDefinitions(m_propertyDefinitions);

            PropertyPanelGroupDefinition matchedGroup = null;
            // An id that matches no group is not fatal: matchedGroup stays null and the name
            // lookup below still runs.
            if (groupId.HasValue)
            {
                matchedGroup = m_propertyPanelGroups.FirstOrDefault(g => g.Id == groupId.Value);
            }
            if (matchedGroup == null)
            {
                // The default-group check is ordinal and case-sensitive, so "default properties"
                // in lower case is not treated as the default and goes on to the name search.
                if (string.IsNullOrWhiteSpace(groupName) ||
                    string.Equals(groupName, "Default properties", StringComparison.Ordinal))
                {
                    return null;
                }

                matchedGroup = m_propertyPanelGroups.FirstOrDefault(
                    g => string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase));
            }
            if (matchedGroup == null)
            {
                return null;
            }

            List<(string Name, string DisplayName)> tooltipProperties =
                new List<(string Name, string DisplayName)>();
            // Output follows the group's PropertyIds order and skips ids with no selectable
            // definition. For ids [3, 7, 9] with 7 unknown, the result holds the pairs for 3 and 9
            // in that order. An id listed twice yields two entries.
            foreach (int id in matchedGroup.PropertyIds)
            {
                PropertyPanelPropertyDefinition definition =
                    selectableDefinitions.FirstOrDefault(p => p.Id == id);
                if (definition != null)
                {
                    tooltipProperties.Add((definition.Name, definition.DisplayName));
                }
            }

            return tooltipProperties.Count > 0 ? tooltipProperties : null;
        }

        /// <summary>
        /// Stores the two buttons and immediately pushes the settings held in the fields, so the
        /// buttons match the configuration even when they are attached after ApplyConfiguration has
        /// run. Either argument may be null, and the null-conditional calls then skip it.
        /// </summary>
        internal void SetTooltipButtons(
            HoverButton hover,
            Commands.ThicknessButton thickness)
        {
            m_hoverButton = hover;
            m_thicknessButton = thickness;
            m_hoverButton?.UpdateTooltipProperties(
                ResolveTooltipGroup(m_hoverTooltipGroupId, m_hoverTooltipGroupName));
            m_hoverButton?.UpdateShowThumbnail(m_hoverShowThumbnail);
            m_hoverButton?.UpdateTooltipOpacity(m_hoverTooltipOpacityPercent);
            m_hoverButton?.UpdateMassDisplayOptions(m_massUnit, m_massPrecision);
            m_thicknessButton?.UpdateTooltipProperties(
                ResolveTooltipGroup(m_thicknessTooltipGroupId, m_thicknessTooltipGroupName));
            m_thicknessButton?.UpdateShowThumbnail(m_thicknessShowThumbnail);
            m_thicknessButton?.UpdateTooltipOpacity(m_thicknessTooltipOpacityPercent);
            m_thicknessButton?.UpdateMassDisplayOptions(m_massUnit, m_massPrecision);
            m_thicknessButton?.UpdateRaySettings(m_thicknessShowRay, m_thicknessRayLengthMm);
        }

        /// <summary>
        /// Only stores the reference; nothing is pushed to this button here.
        /// </summary>
        internal void SetPropertyPasteButton(PropertyPasteButton propertyPasteButton)
        {
            m_propertyPasteButton = propertyPasteButton;
        }

        /// <summary>
        /// A null configuration leaves all state unchanged. Otherwise the fields are always updated
        /// and pushed to the buttons. The window and control are touched only once the dockable
        /// window exists, so settings loaded before it is created are kept in fields for later use.
        /// </summary>
        internal void ApplyConfiguration(PropertyToolsConfigurationData configuration)
        {
            if (configuration == null)
            {
                return;
            }

            m_panelTitle = string.IsNullOrWhiteSpace(configuration.PropertyPanelTitle)
                ? DefaultDockWndTitle
                : configuration.PropertyPanelTitle.Trim();
            m_allowEditingReadOnlyFiles = configuration.AllowEditingReadOnlyFiles;
            // Null collections become empty arrays, so later lookups such as ResolveTooltipGroup
            // can enumerate them without null checks.
            m_propertyDefinitions = configuration.PropertyDefinitions ?? Array.Empty<PropertyPanelPropertyDefinition>();
            m_listDefinitions = configuration.ListDefinitions ?? Array.Empty<PropertyPanelListDefinition>();
            m_categoryDefinitions = configuration.DocumentCategories ?? Array.Empty<DocumentCategoryDefinition>();
            m_propertyPanelGroups = configuration.PropertyPanelGroups ?? Array.Empty<PropertyPanelGroupDefinition>();
            m_massUnit = configuration.MassUnit;
            m_massPrecision = configuration.MassPrecision;
            // A missing group name is stored as the default-group name, which ResolveTooltipGroup
            // turns into a null tooltip list.
            m_hoverTooltipGroupName = configuration.HoverPropertyGroup ?? "Default properties";
            m_hoverTooltipGroupId = configuration.HoverPropertyGroupId;
            m_hoverShowThumbnail = configuration.HoverShowThumbnail;
            m_hoverTooltipOpacityPercent = configuration.HoverTooltipOpacityPercent;
            m_thicknessTooltipGroupName = configuration.ThicknessPropertyGroup ?? "Default properties";
            m_thicknessTooltipGroupId = configuration.ThicknessPropertyGroupId;
            m_thicknessShowThumbnail = configuration.ThicknessShowThumbnail;
            m_thicknessTooltipOpacityPercent = configuration.ThicknessTooltipOpacityPercent;
            m_thicknessShowRay = configuration.ThicknessShowRay;
            m_thicknessRayLengthMm = configuration.ThicknessRayLengthMm;
            m_relaxMandatoryOnMultiSelect = configuration.RelaxMandatoryOnMultiSelect;
            m_relaxMandatoryOnSingleComponent = configuration.RelaxMandatoryOnSingleComponent;
            m_hoverButton?.UpdateTooltipProperties(
                ResolveTooltipGroup(m_hoverTooltipGroupId, m_hoverTooltipGroupName));
            m_hoverButton?.UpdateShowThumbnail(m_hoverShowThumbnail);
            m_hoverButton?.UpdateTooltipOpacity(m_hoverTooltipOpacityPercent);
            m_hoverButton?.UpdateMassDisplayOptions(m_massUnit, m_massPrecision);
            m_thicknessButton?.UpdateTooltipProperties(
                ResolveTooltipGroup(m_thicknessTooltipGroupId, m_thicknessTooltipGroupName));
            m_thicknessButton?.UpdateShowThumbnail(m_thicknessShowThumbnail);
            m_thicknessButton?.UpdateTooltipOpacity(m_thicknessTooltipOpacityPercent);
            m_thicknessButton?.UpdateMassDisplayOptions(m_massUnit, m_massPrecision);
            m_thicknessButton?.UpdateRaySettings(m_thicknessShowRay, m_thicknessRayLengthMm);

            // Without a window there is no title, theme or panel to update yet, so the method
            // stops after the field and button updates.
            if (m_dockableWindow == null)
            {
                return;
            }

            m_dockableWindow.Title = m_panelTitle;
            m_dockableWindow.Caption = m_panelTitle;
            // The theme configuration cache is cleared before ApplyCurrentTheme below, so the
            // theme is computed from the new settings and not from cached ones.
            ThemeHelper.InvalidateConfigurationCache();

            if (m_panelControl != null)
            {
                m_panelControl.ShowDebugGroups = configuration.ShowDebugPropertyPanelGroups;
                m_panelControl.AllowEditingReadOnlyFiles = configuration.AllowEditingReadOnlyFiles;
                m_panelControl.RelaxMandatoryOnMultiSelect = configuration.RelaxMandatoryOnMultiSelect;
                m_panelControl.RelaxMandatoryOnSingleComponent = configuration.RelaxMandatoryOnSingleComponent;
                // Forces the control to rebuild its configured rows on the next SetValues, because
                // property, list or group definitions may have changed even when the target has
                // not.
                m_panelControl.ForceRebuildConfiguredRows = true;
            }
            ApplyCurrentTheme();
            RefreshPanel();
        }

        /// <summary>
        /// Runs the auto-size callback only when the m_isAutoSizeActive delegate exists and returns
        /// true. With requireDirtyDocument, the active document must also report Dirty; a missing
        /// document or an exception while reading Dirty counts as not dirty. Exceptions from the
        /// callback are swallowed, so auto-size can never abort a refresh or an apply.
        /// </summary>
        private void TryRunAutoSize(bool requireDirtyDocument)
        {
            if (m_isAutoSizeActive?.Invoke() != true)
            {
                return;
            }

            if (requireDirtyDocument)
            {
                Document document = TryGetActiveDocumentSafe();
                bool dirty;
                try { dirty = document != null && document.Dirty; }
                catch { dirty = false; }
                if (!dirty)
                {
                    return;
                }
            }

            try
            {
                m_runAutoSizeCallback?.Invoke();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clearing the thumbnail key forces RefreshPanel to read the thumbnail again even for the
        /// same target. Auto-size runs only if the document has unsaved changes.
        /// </summary>
        private void OnUpdateRequested(object sender, EventArgs e)
        {
            m_cachedThumbnailKey = null;
            ApplyCurrentTheme();
            TryRunAutoSize(requireDirtyDocument: true);
            RefreshPanel();
        }

        /// <summary>
        /// Unlike the automatic apply before a context switch, a failure here is reported to the
        /// user in a message box rather than only logged.
        /// </summary>
        private void OnApplyRequested(object sender, EventArgs e)
        {
            try
            {
                ApplyPanelChangesToTarget(ResolveCurrentTarget(), refreshAfterApply: true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Applying properties failed:\n" + ex.Message,
                    "Flow",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Forgetting the last selected document and target makes the next RefreshPanel resolve the
        /// target from scratch under the new scope.
        /// </summary>
        private void OnScopeChanged(object sender, EventArgs e)
        {
            if (m_panelControl == null) return;
            m_currentScope = m_panelControl.SelectedScope;
            m_lastSelectedDocument = null;
            m_lastSelectedTarget = null;
            RefreshPanel();
        }

        /// <summary>
        /// Only forwarded; nothing happens if no handler is attached to
        /// ConfigurePropertiesRequested.
        /// </summary>
        private void OnConfigurePropertiesRequested(object sender, EventArgs e)
        {
            ConfigurePropertiesRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OnOpenIPropertiesRequested(object sender, EventArgs e)
        {
            OpenIPropertiesForCurrentTarget();
        }

        /// <summary>
        /// Triggers Inventor's built-in iProperties dialog for the loaded target.
        /// </summary>
        private void OpenIPropertiesForCurrentTarget()
        {
            // Does nothing for a missing document or a virtual target. Any exception from
            // resolving the target, clearing the selection, or looking up and executing the
            // command is logged and not shown to the user.
            try
            {
                PropertyTargetContext target = ResolveCurrentTarget();
                if (target.Document == null || target.IsVirtual)
                {
                    return;
                }
                // Multi-select mode blocks iProperties to avoid editing the wrong target.
                if (m_lastMultiSelectInfo?.Documents.Count > 1)
                {
                    return;
                }
                // In ActiveDocument scope the active document's selection set is cleared before
                // the command runs, so the current selection is not left in place when the command
                // executes.
                if (m_currentScope == PropertyEditScope.ActiveDocument)
                {
                    Document activeDocument = TryGetActiveDocumentSafe();
                    activeDocument?.SelectSet?.Clear();
                }
                m_inventorApp.CommandManager.ControlDefinitions["AppiPropertiesWrapperCmd"]?.Execute();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "Open iProperties failed.", ex);
            }
        }

        /// <summary>
        /// Rebuilds the panel content for the current target. Target and key are stored even while
        /// the window is hidden, but all reads and SetValues happen only when it is visible. Any
        /// exception resets the panel to a "(Not available)" placeholder and clears the
        /// multi-select info, so the panel never keeps showing a half-updated target.
        /// </summary>
        private void RefreshPanel()
        {
            if (m_panelControl == null) return;

            Stopwatch totalSw = Stopwatch.StartNew();
            Stopwatch stepSw = new Stopwatch();
            try
            {
                stepSw.Restart();
                PropertyTargetContext target = ResolveCurrentTarget();
                long resolveTargetMs = stepSw.ElapsedMilliseconds;
                m_loadedTarget = target;
                ApplyThemeForTarget(target.Document);
                // The polling code compares against this key, so even a hidden refresh marks the
                // target as loaded. The same key does not trigger another refresh once the panel
                // is shown.
                m_lastTargetKey = target.TargetKey;
                if (m_dockableWindow?.Visible != true)
                {
                    PropertyToolsLog.Write(
                        "PropertyPanelManager",
                        $"RefreshPanel timing (hidden): total={totalSw.ElapsedMilliseconds}ms; resolveTarget={resolveTargetMs}ms; targetKey={target.TargetKey}");
                    return;
                }
                ModelStateInfo state = target.ModelStateInfo;
                string displayName = BuildDisplayName(target.DisplayName, state, m_currentScope);
                // Multi-select info is used only in SelectedComponent scope. In other scopes it is
                // ignored, even when it is set.
                bool isMultiSelect = m_lastMultiSelectInfo != null && m_currentScope == PropertyEditScope.SelectedComponent;
                if (isMultiSelect)
                {
                    displayName = m_lastMultiSelectInfo.SummaryLabel;
                    m_panelControl.SetMultiSelectTooltip(m_lastMultiSelectInfo.FileNames, null);
                }
                else
                {
                    m_panelControl.SetMultiSelectTooltip(null, null);
                }

                stepSw.Restart();
                // The thumbnail is read again when the target key differs from the cached key, or
                // when the cache is empty but a document exists. If ReadThumbnail keeps returning
                // null for a document, it is retried on every refresh.
                if ((m_dockableWindow?.Visible ?? true) &&
                    (!string.Equals(m_cachedThumbnailKey, target.TargetKey, StringComparison.Ordinal) ||
                     (m_cachedThumbnail == null && target.Document != null)))
                {
                    // The previous image is disposed before it is replaced, because this manager
                    // owns the cached bitmap.
                    m_cachedThumbnail?.Dispose();
                    m_cachedThumbnail = ReadThumbnail(target.Document);
                    m_cachedThumbnailKey = target.TargetKey;
                }
                long readThumbnailMs = stepSw.ElapsedMilliseconds;
                bool partUpToDate = MassDisplayFormatter.IsPhysicalPropertiesUpToDate(target.Document);
                // Dirty state is sampled before and after the mass read only to log when reading
                // mass marks the document modified; the result does not change the flow.
                bool dirtyBefore = TryReadDocumentDirty(target.Document);
                string tooltipText = string.Empty;
                string massDisplay;
                if (isMultiSelect)
                {
                    massDisplay = string.Empty;
                }
                else if (partUpToDate)
                {
                    (string display, double rawValue) = ReadMassDisplayWithValue(target.Document);
                    massDisplay = display;
                    if (rawValue > 0)
                    {
                        tooltipText = MassDisplayFormatter.FormatMassConversions(rawValue, 3);
                    }
                    // Both branches store the fresh display; the else branch also moves the cache
                    // to the new key. The cache therefore holds the last up-to-date mass for one
                    // target key.
                    if (string.Equals(target.TargetKey, m_cachedMassTargetKey, StringComparison.Ordinal))
                    {
                        m_cachedMassDisplay = massDisplay;
                    }
                    else
                    {
                        m_cachedMassDisplay = massDisplay;
                        m_cachedMassTargetKey = target.TargetKey;
                    }
                }
                else
                {
                    // When mass is out of date, the last known value for the same target is still
                    // shown, with PhysicalPropertiesUpToDate false. For example, key "A" cached as
                    // "1.2 kg" keeps showing "1.2 kg" after an edit; a different key shows
                    // nothing.
                    massDisplay = string.Equals(target.TargetKey, m_cachedMassTargetKey, StringComparison.Ordinal)
                        ? m_cachedMassDisplay
                        : string.Empty;
                }
                bool dirtyAfter = TryReadDocumentDirty(target.Document);
                if (dirtyBefore != dirtyAfter)
                {
                    PropertyToolsLog.Write(
                        "PropertyPanelManager",
                        $"Mass read changed document dirty state: targetKey={target.TargetKey}; dirtyBefore={dirtyBefore}; dirtyAfter={dirtyAfter}.");
                }

                stepSw.Restart();
                PropertyPanelReadContext readContext = CreatePropertyPanelReadContext();
                MultiSelectReadTiming readProfile = null;
                MultiSelectMassSummary multiMassSummary = null;
                // Multi-select reads merge values across all selected documents and also return
                // timing and a mass summary. A single target gets the up-to-date flag and the
                // shared read context.
                IReadOnlyList<PropertyPanelPropertyValue> definedPropertyValues = isMultiSelect
                    ? ReadConfiguredPropertyValuesForMultiSelect(
                        m_lastMultiSelectInfo!.Documents,
                        out readProfile,
                        out multiMassSummary,
                        m_lastMultiSelectInfo.VirtualDefinitions,
                        readContext,
                        m_lastMultiSelectInfo.OccurrenceCounts)
                    : ReadConfiguredPropertyValues(target.Document, virtualDefinition: target.VirtualDefinition, useStaleMassCache: partUpToDate, readContext: readContext);
                // In multi-select the per-target mass flag is replaced by the summary, and the
                // tooltip set earlier is overwritten to include the summary tooltip.
                if (isMultiSelect && multiMassSummary != null)
                {
                    partUpToDate = !multiMassSummary.NeedsMassUpdate;
                    m_panelControl.SetMultiSelectTooltip(
                        m_lastMultiSelectInfo.FileNames,
                        multiMassSummary.Tooltip);
                }
                Stopwatch groupResolutionSw = Stopwatch.StartNew();
                IReadOnlyList<PropertyGroupRenderInfo> definedPropertyGroups = isMultiSelect
                    ? ResolveConfiguredPropertyGroupsForMultiSelect(
                        m_lastMultiSelectInfo!.Documents,
                        definedPropertyValues,
                        m_lastMultiSelectInfo.VirtualDefinitions)
                    : ResolveConfiguredPropertyGroups(target.Document, target.VirtualDefinition, readContext);
                long groupResolutionMs = groupResolutionSw.ElapsedMilliseconds;
                // stepSw was not restarted before group resolution, so readPropertiesMs includes
                // groupResolutionMs.
                long readPropertiesMs = stepSw.ElapsedMilliseconds;
                if (isMultiSelect && readProfile != null)
                {
                    PropertyToolsLog.Write(
                        "PropertyPanelManager",
                        $"Multi-select timing: totalRead={readProfile.TotalMs}ms; documentRead={readProfile.DocumentReadMs}ms; merge={readProfile.MergeMs}ms; groupResolution={groupResolutionMs}ms; documents={m_lastMultiSelectInfo.Documents.Count}");
                }

                m_panelControl.SetValues(new PropertyPanelValues(
                    m_currentScope,
                    displayName,
                    GetDocumentFilePath(target.Document),
                    ResolveDocumentCategory(target.Document, target.VirtualDefinition),
                    HasDocument: target.Document != null,
                    CanEdit: target.CanEdit,
                    IsReadOnly: IsFileReadOnly(target.Document),
                    Description: ReadDescription(target.Document),
                    Author: ReadAuthor(target.Document),
                    MassDisplay: massDisplay,
                    IsPartOrAssembly: IsPartOrAssembly(target.Document),
                    PhysicalPropertiesUpToDate: partUpToDate,
                    ModelState: state,
                    Thumbnail: m_cachedThumbnail,
                    DefinedProperties: definedPropertyValues,
                    DefinedPropertyGroups: definedPropertyGroups,
                    MassConversions: tooltipText));

                totalSw.Stop();
                PropertyToolsLog.Write(
                    "PropertyPanelManager",
                    $"RefreshPanel timing: total={totalSw.ElapsedMilliseconds}ms; resolveTarget={resolveTargetMs}ms; readThumbnail={readThumbnailMs}ms; readProperties={readPropertiesMs}ms; targetKey={target.TargetKey}");
            }
            catch (Exception ex)
            {
                // The fallback values show no document, no editing, empty text, the
                // ModelStateInfo.None state and no thumbnail or groups.
                LogState("RefreshPanel failed.");
                PropertyToolsLog.Write("PropertyPanelManager", "PropertyPanelManager refresh failed.", ex);
                m_loadedTarget = null;
                m_lastMultiSelectInfo = null;
                ApplyThemeForTarget(null);
                m_panelControl.SetMultiSelectTooltip(null, null);
                m_panelControl.SetValues(new PropertyPanelValues(
                    m_currentScope,
                    "(Not available)",
                    string.Empty,
                    string.Empty,
                    false,
                    false,
                    false,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    false,
                    false,
                    ModelStateInfo.None,
                    null,
                    Array.Empty<PropertyPanelPropertyValue>(),
                    null,
                    string.Empty));
            }
        }

        /// <summary>
        /// Called from the timer to detect context changes by polling. A change of active document,
        /// judged by InternalName ignoring case, resets scope to ActiveDocument and refreshes.
        /// Otherwise the panel refreshes only when the resolved target key differs from the key
        /// RefreshPanel last loaded. Pending edits are applied to the old target before either
        /// refresh, and any exception is logged.
        /// </summary>
        private void RefreshPanelIfTargetChanged()
        {
            if (m_panelControl == null) return;
            try
            {
                // Document switches are detected here by polling, which also resets the scope.
                Document currentActive = TryGetActiveDocumentSafe();
                bool activeDocumentNull = currentActive == null;
                // Logs only transitions between a null and a non-null active document. The first
                // poll has no previous value, so nothing is logged.
                if (m_lastPollActiveDocumentNull.HasValue &&
                    m_lastPollActiveDocumentNull.Value != activeDocumentNull)
                {
                    PropertyToolsLog.Write(
                        "PropertyPanelManager",
                        activeDocumentNull
                            ? "Target poll: ActiveDocument is null (dockable panel focus); resolution will use the last-known document fallback."
                            : "Target poll: ActiveDocument recovered (non-null); fallback no longer needed.");
                }
                m_lastPollActiveDocumentNull = activeDocumentNull;
                if (currentActive != null)
                {
                    if (m_lastActiveDocument != null)
                    {
                        bool switched = false;
                        try
                        {
                            switched = !string.Equals(
                                currentActive.InternalName,
                                m_lastActiveDocument.InternalName,
                                StringComparison.OrdinalIgnoreCase);
                        }
                        catch
                        {
                            // If either InternalName cannot be read, the document is treated as
                            // switched, which errs toward a refresh.
                            switched = true;
                        }
                        if (switched)
                        {
                            // Must run before RefreshPanel, which replaces m_loadedTarget. Pending
                            // edits must still go to the document they were made on.
                            ApplyPendingChangesBeforeContextSwitch();
                            LogState("Document switch detected in background; restoring scope to ActiveDocument.");
                            m_currentScope = PropertyEditScope.ActiveDocument;
                            m_lastSelectedDocument = null;
                            m_lastSelectedTarget = null;
                            m_lastActiveDocument = currentActive;
                            RefreshPanel();
                            return;
                        }
                    }
                    // When the active document is null the last known document is kept, so the
                    // switch check compares against it once a document returns.
                    m_lastActiveDocument = currentActive;
                }

                // A missing target or key is normalized to an empty string, so "no target" is
                // itself a comparable key.
                string currentKey = ResolveCurrentTargetSafe()?.TargetKey ?? string.Empty;
                if (string.Equals(m_lastPollTargetKey, currentKey, StringComparison.Ordinal))
                {
                    m_sameTargetKeyPollStreak++;
                }
                else
                {
                    // This is only a diagnostic for how long one key stayed resolved before it
                    // changed. Seconds are approximate and use integer division: a streak of 7 at
                    // 250 ms gives 1750 / 1000 = 1 s.
                    if (m_sameTargetKeyPollStreak >= SameTargetKeyDiagnosticThreshold)
                    {
                        PropertyToolsLog.Write(
                            "PropertyPanelManager",
                            $"Target poll: resolved target changed after {m_sameTargetKeyPollStreak} consecutive polls on one key (approx {(m_sameTargetKeyPollStreak * TargetPollIntervalMs) / 1000}s) - previousKey={m_lastPollTargetKey}; newKey={currentKey}; activeDocumentIsNull={activeDocumentNull}.");
                    }

                    m_lastPollTargetKey = currentKey;
                    m_sameTargetKeyPollStreak = 0;
                }

                // m_lastPollTargetKey only feeds the streak diagnostic above. Whether to refresh
                // is decided against m_lastTargetKey, which RefreshPanel sets.
                if (string.Equals(m_lastTargetKey, currentKey, StringComparison.Ordinal))
                {
                    return;
                }
                ApplyPendingChangesBeforeContextSwitch();
                RefreshPanel();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "PropertyPanelManager conditional refresh failed.", ex);
            }
        }

        /// <summary>
        /// Writes edits automatically only when auto-apply is on, the user has edited values and
        /// the control says they can be applied. It applies to m_loadedTarget, the target the panel
        /// currently shows, without refreshing, because the caller refreshes next. Failures are
        /// logged, not shown.
        /// </summary>
        private void ApplyPendingChangesBeforeContextSwitch()
        {
            if (m_panelControl == null ||
                !m_panelControl.ApplyPropertiesAutomatically ||
                !m_panelControl.HasUserEditedValues ||
                !m_panelControl.CanApplyPendingChanges)
            {
                return;
            }

            try
            {
                ApplyPanelChangesToTarget(m_loadedTarget, refreshAfterApply: false);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(
                    "PropertyPanelManager",
                    "Automatic property apply before context change failed.",
                    ex);
            }
        }

        /// <summary>
        /// Writes panel edits into the target. A missing, non-editable or read-only file target
        /// (unless read-only editing is allowed) writes nothing and only refreshes when requested.
        /// Virtual targets skip the read-only check.
        /// </summary>
        private void ApplyPanelChangesToTarget(PropertyTargetContext target, bool refreshAfterApply)
        {
            if (m_panelControl == null)
            {
                return;
            }

            if (target?.Document == null || !target.CanEdit)
            {
                if (refreshAfterApply)
                {
                    RefreshPanel();
                }
                return;
            }

            if (!target.IsVirtual && IsFileReadOnly(target.Document) && !m_allowEditingReadOnlyFiles)
            {
                if (refreshAfterApply)
                {
                    RefreshPanel();
                }
                return;
            }

            PropertyPanelValues loadedValues = m_panelControl.LoadedValues;
            PropertyPanelValues currentValues = m_panelControl.CurrentValues;
            // Configured rows are applied only when debug groups are hidden. In debug-groups mode
            // only Description is compared and written further down.
            bool normalRowsMode = !m_panelControl.ShowDebugGroups;

            if (normalRowsMode)
            {
                bool isMultiSelect = m_lastMultiSelectInfo != null && m_currentScope == PropertyEditScope.SelectedComponent;
                // Multi-select writes go to every selected document; the single path writes to
                // target.Document. Both receive the loaded and current defined values and the
                // touched yes/no property ids.
                if (isMultiSelect)
                {
                    ApplyConfiguredPropertiesMultiSelect(
                        m_lastMultiSelectInfo.Documents,
                        loadedValues.DefinedProperties,
                        m_panelControl.CurrentDefinedPropertyValues,
                        m_panelControl.GetTouchedDefinedYesNoPropertyIds(),
                        m_lastMultiSelectInfo.VirtualDefinitions);
                }
                else
                {
                    ApplyConfiguredProperties(
                        target.Document,
                        loadedValues.DefinedProperties,
                        m_panelControl.CurrentDefinedPropertyValues,
                        m_panelControl.GetTouchedDefinedYesNoPropertyIds(),
                        target.VirtualDefinition);
                }
                m_panelControl.ExitExpressionEditMode();
                // Auto-size runs only after a single-target apply and does not require a dirty
                // document, since the apply has just changed it.
                if (!isMultiSelect)
                {
                    TryRunAutoSize(requireDirtyDocument: false);
                }
                if (refreshAfterApply)
                {
                    RefreshPanel();
                }
                return;
            }

            List<string> errors = new List<string>();

            try
            {
                // Null and empty compare equal, so a description that only goes from null to "" is
                // not written.
                if (!string.Equals(loadedValues.Description ?? string.Empty, currentValues.Description ?? string.Empty, StringComparison.Ordinal))
                {
                    WriteDescription(target.Document, currentValues.Description);
                }
            }
            catch (Exception ex)
            {
                errors.Add("Description: " + ex.Message);
                PropertyToolsLog.Write("PropertyPanelManager", "Write Description failed.", ex);
            }

            // Write failures are collected and shown together in one warning, while the refresh
            // below still runs.
            if (errors.Count > 0)
            {
                MessageBox.Show(
                    "Some properties could not be written:\n" + string.Join("\n", errors),
                    "Flow",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            if (refreshAfterApply)
            {
                RefreshPanel();
            }
        }

        /// <summary>
        /// Stop followed by Start restarts the interval. Clearing the hidden flag lets the next
        /// hidden-window detection be logged again.
        /// </summary>
        internal void StartPollingTimer()
        {
            if (m_refreshTimer == null) return;

            m_refreshTimer.Stop();
            m_refreshTimer.Start();
            m_visibilityHiddenLogged = false;
        }

        /// <summary>
        /// Each tick requires both the control and the window. A hidden window is logged once per
        /// hidden stretch and then restored if possible; if that fails, the timer stops until
        /// StartPollingTimer is called. While refresh is suspended, the tracker may flush the
        /// deferred refresh after 1250 ms instead of polling.
        /// </summary>
        private void OnRefreshTimerTick(object sender, EventArgs e)
        {
            if (m_panelControl == null || m_dockableWindow == null) return;
            if (!m_dockableWindow.Visible)
            {
                if (!m_visibilityHiddenLogged)
                {
                    LogState("Refresh timer detected a hidden dockable window.");
                    m_visibilityHiddenLogged = true;
                }

                if (!TryRestoreDockableWindowVisibility())
                {
                    m_refreshTimer?.Stop();
                    return;
                }
            }
            else
            {
                m_visibilityHiddenLogged = false;
            }

            if (IsRefreshSuspended)
            {
                m_transitionTracker.TryFlushOnTimeout(
                    TimeSpan.FromMilliseconds(1250),
                    reason =>
                    {
                        LogState(reason);
                        FlushDeferredRefresh();
                    });
                return;
            }
            if (!ShouldPollForTargetChanges())
            {
                return;
            }
            RefreshPanelIfTargetChanged();
        }

        /// <summary>
        /// The pending flags are copied and cleared before RequestRefreshCore runs, so a refresh
        /// queued during that call is kept rather than wiped afterwards.
        /// </summary>
        private void FlushDeferredRefresh()
        {
            if (!m_pendingRefresh)
            {
                return;
            }

            bool applyTheme = m_pendingApplyTheme;
            bool resetSelection = m_pendingResetSelection;
            m_pendingRefresh = false;
            m_pendingApplyTheme = false;
            m_pendingResetSelection = false;

            LogState($"Flushing deferred refresh. applyTheme={applyTheme}; resetSelection={resetSelection}");
            RequestRefreshCore(applyTheme, resetSelection);
        }

        /// <summary>
        /// Flags accumulate by OR until flushed: queuing (applyTheme true, reset false) and then
        /// (false, true) flushes once with both true. Selection memory is dropped right away, not
        /// at flush time.
        /// </summary>
        private void QueueDeferredRefresh(bool applyTheme, bool resetSelection)
        {
            m_pendingRefresh = true;
            m_pendingApplyTheme |= applyTheme;
            m_pendingResetSelection |= resetSelection;
            if (resetSelection)
            {
                m_lastSelectedDocument = null;
                m_lastSelectedTarget = null;
            }
            LogState($"Deferred refresh queued. applyTheme={applyTheme}; resetSelection={resetSelection}");
        }

        /// <summary>
        /// Maps each list id to its leaf values from GetLeafValues. A null input gives an empty
        /// map, and a repeated id keeps the last definition.
        /// </summary>
        private static Dictionary<int, IReadOnlyList<string>> BuildListValuesById(IReadOnlyList<PropertyPanelListDefinition> listDefinitions)
        {
            Dictionary<int, IReadOnlyList<string>> definitionsById = new Dictionary<int, IReadOnlyList<string>>();
            if (listDefinitions == null)
            {
                return definitionsById;
            }

            foreach (PropertyPanelListDefinition definition in listDefinitions)
            {
                definitionsById[definition.Id] = GetLeafValues(definition);
            }

            return definitionsById;
        }

        /// <summary>
        /// Stores each definition's Items reference as is, keyed by id. The last definition wins
        /// for a repeated id.
        /// </summary>
        private static Dictionary<int, IReadOnlyList<PropertyPanelListItemDefinition>> BuildListItemsById(IReadOnlyList<PropertyPanelListDefinition> listDefinitions)
        {
            var itemsById = new Dictionary<int, IReadOnlyList<PropertyPanelListItemDefinition>>();
            if (listDefinitions == null)
            {
                return itemsById;
            }

            foreach (PropertyPanelListDefinition definition in listDefinitions)
            {
                itemsById[definition.Id] = definition.Items;
            }

            return itemsById;
        }

        /// <summary>
        /// Records each list's ListOnly flag by id, with the same null and repeated-id handling as
        /// the two builders above.
        /// </summary>
        private static Dictionary<int, bool> BuildListOnlyById(IReadOnlyList<PropertyPanelListDefinition> listDefinitions)
        {
            var result = new Dictionary<int, bool>();
            if (listDefinitions == null)
            {
                return result;
            }

            foreach (PropertyPanelListDefinition definition in listDefinitions)
            {
                result[definition.Id] = definition.ListOnly;
            }

            return result;
        }
    }
}
