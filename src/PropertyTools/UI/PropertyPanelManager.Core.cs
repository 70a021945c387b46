using System.Reflection;
using Inventor;
using PropertyTools.Commands;
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using Application = Inventor.Application;
using File = System.IO.File;
using FileAttributes = System.IO.FileAttributes;

namespace PropertyTools.UI;

/// <summary>
/// The manager's core: fields, constants, construction, the members the add-in server, the ribbon
/// and the command buttons call, and the helpers the other partial files share.
/// </summary>
internal sealed partial class PropertyPanelManager : IDisposable
{
    private const string DockWndInternalName = "PropertyToolsPanel";
    private const string DefaultDockWndTitle = "Flow Properties";
    private const string ToggleButtonInternalName = "PropertyTools:PropertyTools:TogglePropertyPanel";

    /// <summary>
    /// The host's set of user-defined (custom) iProperties.
    /// </summary>
    internal const string CustomPropertySetName = "Inventor User Defined Properties";

    /// <summary>
    /// Placeholder shown for a value that differs across a multi-selection.
    /// </summary>
    internal const string VariesSentinel = "*varies*";

    private const int TargetPollIntervalMs = 400;

    /// <summary>
    /// A target key stable for this many polls (about 8 s) is logged when it finally changes.
    /// </summary>
    private const int SameTargetKeyDiagnosticThreshold = 20;

    private readonly Application m_inventorApp;
    private readonly string m_clientId;
    private readonly ButtonDefinition m_toggleButtonDef;
    private ButtonDefinitionSink_OnExecuteEventHandler m_toggleHandler;
    private readonly System.Windows.Forms.Timer m_refreshTimer;
    private readonly PropertyPanelTransitionTracker m_transitionTracker = new PropertyPanelTransitionTracker();

    private DockableWindow m_dockableWindow;
    private PropertyPanelControl m_panelControl;
    private Bitmap m_toggleButtonSourceImage;
    private PanelColors m_lastAppliedPanelColors;
    private string m_panelTitle = DefaultDockWndTitle;

    // Configuration.
    private bool m_allowEditingReadOnlyFiles;
    private IReadOnlyList<PropertyPanelPropertyDefinition> m_propertyDefinitions = Array.Empty<PropertyPanelPropertyDefinition>();
    private IReadOnlyList<PropertyPanelListDefinition> m_listDefinitions = Array.Empty<PropertyPanelListDefinition>();
    private IReadOnlyList<DocumentCategoryDefinition> m_categoryDefinitions = Array.Empty<DocumentCategoryDefinition>();
    private IReadOnlyList<PropertyPanelGroupDefinition> m_propertyPanelGroups = Array.Empty<PropertyPanelGroupDefinition>();
    private MassDisplayUnitOption m_massUnit;
    private MassDisplayPrecisionOption m_massPrecision;
    private MandatoryRelaxMode m_relaxMandatoryOnMultiSelect;
    private MandatoryRelaxMode m_relaxMandatoryOnSingleComponent;

    // Tooltip settings pushed to the Hover and Thickness buttons.
    private HoverButton m_hoverButton;
    private ThicknessButton m_thicknessButton;
    private PropertyPasteButton m_propertyPasteButton;
    private string m_hoverTooltipGroupName = "Default properties";
    private int? m_hoverTooltipGroupId;
    private bool m_hoverShowThumbnail;
    private int m_hoverTooltipOpacityPercent = 85;
    private string m_thicknessTooltipGroupName = "Default properties";
    private int? m_thicknessTooltipGroupId;
    private bool m_thicknessShowThumbnail;
    private int m_thicknessTooltipOpacityPercent = 85;
    private bool m_thicknessShowRay;
    private double m_thicknessRayLengthMm;

    // Target tracking.
    private PropertyEditScope m_currentScope = PropertyEditScope.ActiveDocument;
    private PropertyTargetContext m_loadedTarget;
    private PropertyTargetContext m_lastSelectedTarget;
    private Document m_lastSelectedDocument;
    private PropertyTargetContext m_lastInputSelectionTarget;
    private Document m_lastActiveDocument;
    private MultiSelectInfo m_lastMultiSelectInfo;
    private string m_lastTargetKey;
    private string m_lastPollTargetKey;
    private bool? m_lastPollActiveDocumentNull;
    private int m_sameTargetKeyPollStreak;

    // Caches of the last refresh.
    private Bitmap m_cachedThumbnail;
    private string m_cachedThumbnailKey;
    private string m_cachedMassDisplay;
    private string m_cachedMassTargetKey;

    // Visibility and deferred refresh state.
    private bool m_preferredVisible;
    private bool m_preferredUserClosed;
    private bool m_hasPersistedLayoutState;
    private bool m_visibilityHiddenLogged;
    private bool m_pendingRefresh;
    private bool m_pendingApplyTheme;
    private bool m_pendingResetSelection;

    // Probes set by the add-in server.
    private Func<IWin32Window> m_inventorMainWindowProbe;
    private Func<ExpressionPickerDialog.AutoSizeInfo?> m_autoSizeProbe;
    private Action m_runAutoSizeCallback;
    private Action m_deactivateAutoSizeCallback;
    private Func<bool> m_isAutoSizeActive;

    internal PropertyPanelManager(Application inventorApp, string clientId)
    {
        m_inventorApp = inventorApp ?? throw new ArgumentNullException(nameof(inventorApp));
        m_clientId = clientId;

        try
        {
            ApplyConfiguration(PropertyToolsConfigurationStore.Load());
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write(nameof(PropertyPanelManager), "PropertyPanelManager configuration load failed.", ex);
        }

        m_toggleButtonDef = m_inventorApp.CommandManager.ControlDefinitions.AddButtonDefinition(
            "Property Panel",
            ToggleButtonInternalName,
            CommandTypesEnum.kQueryOnlyCmdType,
            m_clientId,
            "Shows or hides the property panel, which edits the configured properties of the active document or the selected components.",
            "Shows or hides the property panel.",
            null,
            null,
            ButtonDisplayEnum.kDisplayTextInLearningMode);
        m_toggleHandler = OnToggleExecute;
        ((ButtonDefinitionSink_Event)m_toggleButtonDef).OnExecute += m_toggleHandler;
        RefreshToggleButtonAppearance();

        m_refreshTimer = new System.Windows.Forms.Timer { Interval = TargetPollIntervalMs };
        m_refreshTimer.Tick += OnRefreshTimerTick;
        m_refreshTimer.Start();
    }

    internal Application InventorApp => m_inventorApp;

    /// <summary>
    /// The ribbon button that shows or hides the panel.
    /// </summary>
    internal ButtonDefinition ToggleButtonDefinition => m_toggleButtonDef;

    /// <summary>
    /// Raised by the panel's "Configure Properties..." menu entry.
    /// </summary>
    internal event EventHandler ConfigurePropertiesRequested;

    /// <summary>
    /// True while a document open (or new) is in progress and its ready signal has not come yet.
    /// </summary>
    internal bool IsRefreshSuspended =>
        m_transitionTracker.DocumentOpenSuspendCount > 0 || m_transitionTracker.WaitingForReadyAfterOpen;

    internal bool HasCopyPasteCache => PropertyCopyPasteCache.HasContent;

    internal void SetInventorMainWindowProbe(Func<IWin32Window> probe)
    {
        m_inventorMainWindowProbe = probe;
        if (m_panelControl != null)
        {
            m_panelControl.InventorMainWindowProbe = probe;
        }
    }

    /// <summary>
    /// Sets the Auto Size hooks of the expression picker (all null when no module offers it).
    /// </summary>
    internal void SetAutoSizeProbes(
        Func<ExpressionPickerDialog.AutoSizeInfo?> getInfo,
        Action run,
        Action deactivate,
        Func<bool> isActive)
    {
        m_autoSizeProbe = getInfo;
        m_runAutoSizeCallback = run;
        m_deactivateAutoSizeCallback = deactivate;
        m_isAutoSizeActive = isActive;
        if (m_panelControl != null)
        {
            m_panelControl.AutoSizeProbe = getInfo;
            m_panelControl.RunAutoSizeCallback = run;
            m_panelControl.DeactivateAutoSizeCallback = deactivate;
        }
    }

    /// <summary>
    /// Refreshes the panel now, or once the document transition in progress has ended.
    /// </summary>
    internal void RequestRefresh(bool applyTheme, bool resetSelection)
    {
        if (IsRefreshSuspended)
        {
            QueueDeferredRefresh(applyTheme, resetSelection);
            return;
        }

        RequestRefreshCore(applyTheme, resetSelection);
    }

    private void RequestRefreshCore(bool applyTheme, bool resetSelection)
    {
        if (resetSelection)
        {
            m_lastSelectedDocument = null;
            m_lastSelectedTarget = null;
            m_lastInputSelectionTarget = null;
        }

        if (applyTheme)
        {
            ApplyCurrentTheme();
        }

        RefreshPanel();
    }

    internal void NotifyDocumentOpen(EventTimingEnum beforeOrAfter)
    {
        if (!TryMapTiming(beforeOrAfter, out EventTiming timing))
        {
            return;
        }

        m_transitionTracker.NotifyDocumentOpen(timing, OnTransitionFlushReady);
        LogState($"NotifyDocumentOpen {timing}.");
    }

    internal void NotifyApplicationReady(EventTimingEnum beforeOrAfter)
    {
        if (!TryMapTiming(beforeOrAfter, out EventTiming timing))
        {
            return;
        }

        m_transitionTracker.NotifyApplicationReady(timing, OnTransitionFlushReady);
    }

    /// <summary>
    /// A change to the shown document makes its thumbnail stale; the refresh itself comes through
    /// RequestRefresh.
    /// </summary>
    internal void NotifyDocumentChanged(_Document document)
    {
        Document loaded = m_loadedTarget?.Document;
        if (document == null || loaded == null)
        {
            return;
        }

        try
        {
            if (ReferenceEquals(document, loaded) ||
                string.Equals(GetDocumentKey(document), GetDocumentKey(loaded), StringComparison.OrdinalIgnoreCase))
            {
                m_cachedThumbnailKey = null;
            }
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write(nameof(PropertyPanelManager), "NotifyDocumentChanged failed.", ex);
        }
    }

    /// <summary>
    /// A selection made in a drawing: the entity (or the preselected one) is resolved to its model
    /// and remembered, since the drawing's selection set alone may not lead to it.
    /// </summary>
    internal void NotifyUserSelection(object entity, object preselectEntity)
    {
        PropertyTargetContext target = ResolveSelectionEntity(entity);
        if (target == null && preselectEntity != null && !ReferenceEquals(preselectEntity, entity))
        {
            target = ResolveSelectionEntity(preselectEntity);
        }

        if (target == null)
        {
            PropertyToolsLog.Write(nameof(PropertyPanelManager), "NotifyUserSelection: entity not resolved; " + DescribeComObject(entity));
            return;
        }

        m_lastInputSelectionTarget = target;
        if (m_currentScope == PropertyEditScope.SelectedComponent && !IsRefreshSuspended)
        {
            RefreshPanelIfTargetChanged();
        }
    }

    internal void NotifyUserSelectionCleared()
    {
        m_lastInputSelectionTarget = null;
    }

    private void OnTransitionFlushReady(string reason)
    {
        LogState(reason);
        FlushDeferredRefresh();
    }

    private static bool TryMapTiming(EventTimingEnum beforeOrAfter, out EventTiming timing)
    {
        switch (beforeOrAfter)
        {
            case EventTimingEnum.kBefore:
                timing = EventTiming.Before;
                return true;
            case EventTimingEnum.kAfter:
                timing = EventTiming.After;
                return true;
            default:
                timing = EventTiming.After;
                return false;
        }
    }

    /// <summary>
    /// Polling only makes sense while the panel is shown.
    /// </summary>
    private bool ShouldPollForTargetChanges()
    {
        return m_panelControl != null && !m_panelControl.IsDisposed && m_dockableWindow?.Visible == true;
    }

    private Document TryResolveThemeTargetDocument()
    {
        return m_loadedTarget?.Document ?? TryGetActiveDocumentSafe();
    }

    #region Target resolution

    /// <summary>
    /// Resolves what the panel edits and remembers it (multi-selection, selected component). Never
    /// returns null: without a document the context has a null Document.
    /// </summary>
    private PropertyTargetContext ResolveCurrentTarget()
    {
        PropertyTargetContext target = ResolveCurrentTargetCore(out MultiSelectInfo multiSelectInfo, out bool fromSelection);
        m_lastMultiSelectInfo = multiSelectInfo;
        if (fromSelection && target.Document != null)
        {
            m_lastSelectedTarget = target;
            m_lastSelectedDocument = target.Document;
        }

        return target;
    }

    /// <summary>
    /// Resolves the target without changing what the manager remembers, so polling can compare
    /// keys before pending edits are applied to the loaded target. Null when resolution fails.
    /// </summary>
    private PropertyTargetContext ResolveCurrentTargetSafe()
    {
        try
        {
            return ResolveCurrentTargetCore(out _, out _);
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write(nameof(PropertyPanelManager), "Target resolution failed.", ex);
            return null;
        }
    }

    private PropertyTargetContext ResolveCurrentTargetCore(out MultiSelectInfo multiSelectInfo, out bool fromSelection)
    {
        multiSelectInfo = null;
        fromSelection = false;

        Document activeDocument = TryGetActiveDocumentSafe() ?? m_lastActiveDocument;
        if (activeDocument == null)
        {
            return CreateEmptyTargetContext();
        }

        if (m_currentScope == PropertyEditScope.SelectedComponent)
        {
            PropertyTargetContext selected = ResolveSelectedTarget(activeDocument, out multiSelectInfo);
            if (selected != null)
            {
                fromSelection = true;
                return selected;
            }

            // With nothing selected the last selected component stays the target, as long as its
            // document is still open.
            if (m_lastSelectedTarget?.Document != null && IsDocumentAlive(m_lastSelectedTarget.Document))
            {
                return m_lastSelectedTarget;
            }
        }

        Document editDocument = TryGetActiveEditDocument() ?? activeDocument;
        return CreateTargetContext(editDocument);
    }

    private PropertyTargetContext ResolveSelectedTarget(Document activeDocument, out MultiSelectInfo multiSelectInfo)
    {
        multiSelectInfo = null;
        SelectSet selectSet = null;
        int count = 0;
        try
        {
            selectSet = activeDocument.SelectSet;
            count = selectSet?.Count ?? 0;
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write(nameof(PropertyPanelManager), "SelectSet lookup failed.", ex);
        }

        if (count > 1)
        {
            MultiSelectInfo info = TryResolveMultiSelectInfo(selectSet);
            if (info != null && info.Documents.Count > 1)
            {
                multiSelectInfo = info;
                return CreateMultiSelectTargetContext(info);
            }
        }

        if (count >= 1)
        {
            PropertyTargetContext target = null;
            try
            {
                target = ResolveSelectionEntity(selectSet[1]);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(PropertyPanelManager), "Selection resolution failed.", ex);
            }

            if (target != null)
            {
                return target;
            }
        }

        if (activeDocument.DocumentType != DocumentTypeEnum.kDrawingDocumentObject)
        {
            return null;
        }

        // Drawings: the remembered input selection first, then the browser, then the referenced
        // models.
        if (TryUseInputSelectionFallback(activeDocument, out PropertyTargetContext fallback))
        {
            return fallback;
        }

        Document model = TryResolveFromDrawingBrowser(activeDocument)
            ?? (count == 0 ? TryResolveSelectedFromDrawing(activeDocument) : null)
            ?? TryResolveModelDocumentFromDrawingViews(activeDocument);
        return model != null ? CreateTargetContext(model) : null;
    }

    /// <summary>
    /// The first selected document stands for the selection (theme, category); the key covers
    /// every selected document and its count, so any change of the selection changes the key.
    /// </summary>
    private static PropertyTargetContext CreateMultiSelectTargetContext(MultiSelectInfo info)
    {
        var keyParts = new List<string>(info.Documents.Count);
        for (int i = 0; i < info.Documents.Count; i++)
        {
            object virtualDefinition = info.VirtualDefinitions != null && i < info.VirtualDefinitions.Count
                ? info.VirtualDefinitions[i]
                : null;
            string name = virtualDefinition != null
                ? "Virtual=" + ((virtualDefinition as VirtualComponentDefinition)?.DisplayName ?? i.ToString())
                : GetDocumentKey(info.Documents[i]);
            int count = info.OccurrenceCounts != null && i < info.OccurrenceCounts.Count ? info.OccurrenceCounts[i] : 1;
            keyParts.Add(name + "*" + count);
        }

        return new PropertyTargetContext(
            info.Documents[0],
            info.SummaryLabel,
            true,
            "Multi|" + string.Join("|", keyParts),
            ModelStateInfo.None);
    }

    private static PropertyTargetContext CreateEmptyTargetContext()
    {
        return new PropertyTargetContext(null, "(No document open)", false, string.Empty, ModelStateInfo.None);
    }

    private static bool IsDocumentAlive(Document document)
    {
        try
        {
            _ = document.FullFileName;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private Document TryGetActiveEditDocument()
    {
        try
        {
            return m_inventorApp.ActiveEditDocument as Document;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Model states read late-bound from the component definition: none for a document with a
    /// single state, Member for a model-state member document, Multiple when edits go to all
    /// members, otherwise Factory with the active state.
    /// </summary>
    private static ModelStateInfo DetectModelStateInfo(Document document)
    {
        try
        {
            object definition = (document as PartDocument)?.ComponentDefinition
                ?? (object)(document as AssemblyDocument)?.ComponentDefinition;
            if (definition == null)
            {
                return ModelStateInfo.None;
            }

            object modelStates = TryReadComProperty(definition, "ModelStates");
            int count = modelStates == null ? 0 : Convert.ToInt32(TryReadComProperty(modelStates, "Count") ?? 0);
            if (count < 2)
            {
                return ModelStateInfo.None;
            }

            string activeName = TryReadStringProperty(TryReadComProperty(modelStates, "ActiveModelState"), "Name") ?? string.Empty;
            if (TryReadComProperty(definition, "IsModelStateMember") is bool isMember && isMember)
            {
                return new ModelStateInfo(ModelStateScope.Member, new[] { activeName });
            }

            string editScope = TryReadComProperty(modelStates, "MemberEditScope")?.ToString() ?? string.Empty;
            if (editScope.IndexOf("AllMembers", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var names = new List<string>(count);
                for (int i = 1; i <= count; i++)
                {
                    object state = modelStates.GetType().InvokeMember("Item",
                        BindingFlags.GetProperty | BindingFlags.InvokeMethod, null, modelStates, new object[] { i });
                    names.Add(TryReadStringProperty(state, "Name") ?? string.Empty);
                }

                return new ModelStateInfo(ModelStateScope.Multiple, names.ToArray());
            }

            return new ModelStateInfo(ModelStateScope.Factory, new[] { activeName });
        }
        catch
        {
            return ModelStateInfo.None;
        }
    }

    /// <summary>
    /// An occurrence shows one model state of its document (late-bound ActiveModelState); a
    /// document with a single state has none.
    /// </summary>
    private static ModelStateInfo DetectOccurrenceModelStateInfo(ComponentOccurrence occurrence, Document document)
    {
        if (occurrence == null || DetectModelStateInfo(document).Scope == ModelStateScope.None)
        {
            return ModelStateInfo.None;
        }

        string stateName = TryReadStringProperty(occurrence, "ActiveModelState");
        return string.IsNullOrWhiteSpace(stateName)
            ? ModelStateInfo.None
            : new ModelStateInfo(ModelStateScope.Member, new[] { stateName });
    }

    #endregion

    #region Document helpers

    /// <summary>
    /// Reads a member late-bound as text; null when it is missing, throws or is null.
    /// </summary>
    private static string TryReadStringProperty(object instance, string propertyName)
    {
        return TryReadComProperty(instance, propertyName)?.ToString();
    }

    private static bool TryReadDocumentDirty(Document document)
    {
        try
        {
            return document != null && document.Dirty;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when the document's file exists and carries the read-only attribute.
    /// </summary>
    private static bool IsFileReadOnly(Document document)
    {
        try
        {
            string path = document?.FullFileName;
            return !string.IsNullOrWhiteSpace(path) &&
                File.Exists(path) &&
                (File.GetAttributes(path) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsPartOrAssembly(Document document)
    {
        return MassDisplayFormatter.IsSupportedMassDocument(document);
    }

    private static Bitmap ReadThumbnail(Document document)
    {
        return DocumentThumbnailHelper.ReadThumbnail(document);
    }

    private static string ReadDescription(Document document)
    {
        return ReadStandardProperty(document, "Description");
    }

    private static string ReadAuthor(Document document)
    {
        return ReadStandardProperty(document, "Author");
    }

    private static void WriteDescription(Document document, string value)
    {
        if (document == null || !InventorStandardPropertyCatalog.TryGet("Description", out InventorStandardPropertyDefinition definition))
        {
            return;
        }

        document.PropertySets[definition.PropertySetName][definition.Name].Value = value ?? string.Empty;
    }

    private static string ReadStandardProperty(Document document, string name)
    {
        if (document == null || !InventorStandardPropertyCatalog.TryGet(name, out InventorStandardPropertyDefinition definition))
        {
            return string.Empty;
        }

        try
        {
            return Convert.ToString(document.PropertySets[definition.PropertySetName][definition.Name].Value) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The mass text as configured (unit, precision) with its "(Calculated)"/"(Overridden)" status,
    /// and the mass in kilograms; ("", 0) when no mass can be read.
    /// </summary>
    private (string Display, double Kilograms) ReadMassDisplayWithValue(Document document)
    {
        try
        {
            if (!MassDisplayFormatter.TryReadMass(document, out double kilograms, out bool isOverridden))
            {
                return (string.Empty, 0);
            }

            string display = MassDisplayFormatter.FormatMassValue(document, kilograms, m_massUnit, m_massPrecision);
            if (string.IsNullOrWhiteSpace(display))
            {
                return (string.Empty, kilograms);
            }

            return (display + (isOverridden ? " (Overridden)" : " (Calculated)"), kilograms);
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write(nameof(PropertyPanelManager), "Mass read failed.", ex);
            return (string.Empty, 0);
        }
    }

    /// <summary>
    /// Finds a property by name in any property set (first set wins, names case-insensitive),
    /// through the read context's per-document cache. Null when the property does not exist.
    /// </summary>
    private static string TryReadPropertyByName(Document document, string propertyName, PropertyPanelReadContext readContext)
    {
        if (document == null || string.IsNullOrWhiteSpace(propertyName))
        {
            return null;
        }

        if (SpecialPropertyCatalog.TryGet(propertyName, out SpecialPropertyDefinition special) &&
            string.Equals(special.Name, "¤ BOM Structure", StringComparison.OrdinalIgnoreCase))
        {
            return TryReadBomStructure(document, out string bom) ? bom : null;
        }

        return readContext.GetDocumentPropertyValues(document).TryGetValue(propertyName, out string value) ? value : null;
    }

    /// <summary>
    /// Applies the definition's hide rule. "Property" rules compare the named property (or the
    /// property the rule's id points at) with the rule value, "Is" or "Is not", with yes/no/1/0
    /// read as booleans and a missing property read as empty. "Special"/"Document sub-type" rules
    /// test Sheet metal, Weldment assembly or Content Center part. The property is hidden when
    /// the rule holds; a definition without a rule is always shown.
    /// </summary>
    private bool ShouldDisplayConfiguredProperty(Document document, PropertyPanelPropertyDefinition definition, PropertyPanelReadContext readContext)
    {
        if (definition == null)
        {
            return false;
        }

        bool isNot = string.Equals(definition.HideIfOperator?.Trim(), "Is not", StringComparison.OrdinalIgnoreCase);
        bool isSubTypeRule = definition.HideIfSourceType == "Special" || definition.HideIfSourceType == "Document sub-type";
        if (isSubTypeRule)
        {
            if (string.IsNullOrWhiteSpace(definition.HideIfValue) || document == null)
            {
                return true;
            }

            bool matches = false;
            try
            {
                switch (definition.HideIfValue.Trim())
                {
                    case "Sheet metal":
                        matches = (document as PartDocument)?.ComponentDefinition is SheetMetalComponentDefinition;
                        break;
                    case "Weldment assembly":
                        matches = (document as AssemblyDocument)?.ComponentDefinition is WeldmentComponentDefinition;
                        break;
                    case "Content Center part":
                        matches = (document as PartDocument)?.ComponentDefinition?.IsContentMember == true;
                        break;
                }
            }
            catch
            {
            }

            return isNot ? matches : !matches;
        }

        string ruleProperty = definition.HideIfPropertyName;
        if (definition.HideIfPropertyId is int ruleId &&
            readContext.PropertyDefinitionsById.TryGetValue(ruleId, out PropertyPanelPropertyDefinition ruleDefinition))
        {
            ruleProperty = ruleDefinition.Name;
        }

        if (string.IsNullOrWhiteSpace(ruleProperty))
        {
            return true;
        }

        string current = TryReadPropertyByName(document, ruleProperty.Trim(), readContext) ?? string.Empty;
        bool equal = string.Equals(NormalizeBoolish(current), NormalizeBoolish(definition.HideIfValue), StringComparison.OrdinalIgnoreCase);
        bool hide = isNot ? !equal : equal;
        return !hide;
    }

    private static bool CustomPropertyExists(Document document, string propertyName)
    {
        try
        {
            _ = document.PropertySets[CustomPropertySetName][propertyName];
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void WriteCustomProperty(Document document, string propertyName, object value)
    {
        PropertySet set = document.PropertySets[CustomPropertySetName];
        Property property = GetOrCreateCustomProperty(set, propertyName, value);
        property.Value = value;
    }

    /// <summary>
    /// Returns the named property of the set, adding it with the given value when it is missing.
    /// </summary>
    private static Property GetOrCreateCustomProperty(PropertySet set, string propertyName, object value)
    {
        try
        {
            return set[propertyName];
        }
        catch
        {
            return set.Add(value, propertyName);
        }
    }

    /// <summary>
    /// The host's kNormalBOMStructure, kPurchasedBOMStructure, ... shown as "Normal",
    /// "Purchased", ...; any other value (default, varies) as empty text.
    /// </summary>
    private static string BomStructureToDisplayText(BOMStructureEnum structure)
    {
        string name = structure.ToString();
        foreach (string value in SpecialPropertyCatalog.BomStructureValues)
        {
            if (string.Equals(name, "k" + value + "BOMStructure", StringComparison.Ordinal))
            {
                return value;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Accepts the texts of SpecialPropertyCatalog.BomStructureValues, case-insensitively.
    /// </summary>
    private static bool TryDisplayTextToBomStructure(string text, out BOMStructureEnum structure)
    {
        structure = default;
        string value = SpecialPropertyCatalog.BomStructureValues.FirstOrDefault(
            v => string.Equals(v, text?.Trim(), StringComparison.OrdinalIgnoreCase));
        return value != null &&
            Enum.TryParse("k" + value + "BOMStructure", out structure) &&
            Enum.IsDefined(typeof(BOMStructureEnum), structure);
    }

    /// <summary>
    /// Sets a part's material from "library|material": the material is looked up in the named
    /// library (by display name, then internal name), copied into the document where the host
    /// offers that, and made the active material.
    /// </summary>
    private static void WriteMaterialSelector(Document document, string textValue)
    {
        if (document is not PartDocument part || string.IsNullOrWhiteSpace(textValue))
        {
            return;
        }

        int separator = textValue.IndexOf('|');
        string libraryName = separator >= 0 ? textValue.Substring(0, separator).Trim() : string.Empty;
        string materialName = (separator >= 0 ? textValue.Substring(separator + 1) : textValue).Trim();
        if (materialName.Length == 0)
        {
            return;
        }

        Application application = (part.Parent as Application) ?? AddInServer.InventorApp;
        AssetLibraries libraries = application?.AssetLibraries
            ?? throw new InvalidOperationException("No material libraries are available.");

        Asset material = null;
        for (int index = 1; index <= libraries.Count && material == null; index++)
        {
            AssetLibrary library = libraries[index];
            if (library == null ||
                (libraryName.Length > 0 && !string.Equals(library.DisplayName, libraryName, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            AssetsEnumerator assets = library.MaterialAssets;
            for (int assetIndex = 1; assets != null && assetIndex <= assets.Count; assetIndex++)
            {
                Asset asset = assets[assetIndex];
                if (MaterialAssetMatches(asset, materialName, materialName))
                {
                    material = asset;
                    break;
                }
            }
        }

        if (material == null)
        {
            throw new InvalidOperationException($"Material \"{materialName}\" was not found in library \"{libraryName}\".");
        }

        Asset current = null;
        try { current = part.ActiveMaterial; } catch { }
        if (current != null && string.Equals(current.Name, material.Name, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A library material is copied into the document first when the host offers CopyTo.
        Asset local = null;
        try
        {
            local = material.GetType().InvokeMember("CopyTo", BindingFlags.InvokeMethod, null, material, new object[] { part }) as Asset;
        }
        catch
        {
        }

        part.ActiveMaterial = local ?? material;
    }

    /// <summary>
    /// Groups for a multi-selection: used only when every selected document resolves to the same
    /// groups and those groups cover exactly the merged rows; otherwise the rows show ungrouped.
    /// </summary>
    private IReadOnlyList<PropertyGroupRenderInfo> ResolveConfiguredPropertyGroupsForMultiSelect(
        IReadOnlyList<Document> documents,
        IReadOnlyList<PropertyPanelPropertyValue> mergedValues,
        IReadOnlyList<object> virtualDefinitions)
    {
        if (documents == null || documents.Count == 0)
        {
            return Array.Empty<PropertyGroupRenderInfo>();
        }

        PropertyPanelReadContext readContext = CreatePropertyPanelReadContext();
        IReadOnlyList<PropertyGroupRenderInfo> first = null;
        for (int i = 0; i < documents.Count; i++)
        {
            object virtualDefinition = virtualDefinitions != null && i < virtualDefinitions.Count ? virtualDefinitions[i] : null;
            IReadOnlyList<PropertyGroupRenderInfo> groups = ResolveConfiguredPropertyGroups(documents[i], virtualDefinition, readContext);
            if (first == null)
            {
                first = groups;
                continue;
            }

            if (groups.Count != first.Count || !groups.SequenceEqual(first))
            {
                return Array.Empty<PropertyGroupRenderInfo>();
            }
        }

        int rowCount = mergedValues?.Count ?? 0;
        return first != null && first.Sum(g => g.PropertyCount) == rowCount
            ? first
            : Array.Empty<PropertyGroupRenderInfo>();
    }

    #endregion
}
