/*
 * Runs a toggle command that, while active, follows the mouse over the Inventor graphics view,
 * finds the component or face under the cursor, highlights it and shows a tooltip with its BOM
 * quantity and configured properties. OnExecute creates the shared tooltip form and switches
 * between StartHover and StopHover. StartHover subscribes the mouse handlers. Each accepted mouse
 * move runs UpdateTooltip, which resolves the target by ray casting (TryResolveHoverTarget),
 * refreshes the highlight (UpdateHighlight) and builds the text (BuildTooltipText). A left click
 * pins the current tooltip and a right click opens a context menu. The hover fields and the
 * per-document caches are shared by all these paths; settings changes clear some caches, and
 * StopHover clears all of them along with the subscriptions.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Inventor;
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using Point = Inventor.Point;
using View = Inventor.View;

namespace PropertyTools.Commands
{
    internal sealed partial class HoverButton : HoverTooltipBase
    {

        // ── Inventor interaction events ─
        private InteractionEvents m_interactionEvents;
        /// <summary>
        /// Mouse events of the interaction; it is valid only between StartHover and StopHover and
        /// is null otherwise.
        /// </summary>
        private MouseEvents m_mouseEvents;
        /// <summary>
        /// The delegate instances are kept in fields so that StopHover can remove exactly the
        /// handlers that StartHover added.
        /// </summary>
        private InteractionEventsSink_OnTerminateEventHandler m_terminateHandler;
        private MouseEventsSink_OnMouseClickEventHandler m_mouseClickHandler;
        private MouseEventsSink_OnMouseMoveEventHandler m_mouseMoveHandler;
        /// <summary>
        /// Highlight set and the document that owns it. UpdateHighlight reuses the set while the
        /// highlight document stays the same object and creates a new set when the document
        /// changes.
        /// </summary>
        private HighlightSet? m_highlightSet;
        private Document? m_highlightDocument;

        /// <summary>
        /// Current hover target, replaced on every full query by UpdateTooltip. OnMouseClick reads
        /// these fields to decide whether there is anything to pin.
        /// </summary>
        private Document? m_currentHoverDoc;
        private Point? m_currentHoverPoint;
        private object? m_currentHoverHighlightEntity;
        /// <summary>
        /// Part number and description, used only by the fallback text in BuildTooltipText when no
        /// property list is configured.
        /// </summary>
        private string? m_currentPartNumber;
        private string? m_currentDescription;
        /// <summary>
        /// Throttle state. MinValue makes the first move after StartHover pass the time check at
        /// once.
        /// </summary>
        private DateTime m_lastHoverQueryTime = DateTime.MinValue;
        /// <summary>
        /// View coordinates of the last full query. They are only meaningful while
        /// m_hasLastHoverQueryViewPosition is true.
        /// </summary>
        private double m_lastHoverQueryViewX;
        private double m_lastHoverQueryViewY;
        private bool m_hasLastHoverQueryViewPosition;
        /// <summary>
        /// Keyed by BuildBomQuantityCacheKey. An empty string records that no quantity line exists,
        /// so misses are cached as well. Only StopHover clears this cache.
        /// </summary>
        private readonly Dictionary<string, string> m_bomQuantityCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Part number and description per document key. The thumbnail toggle and StopHover clear
        /// it.
        /// </summary>
        private readonly Dictionary<string, (string PartNumber, string Description)> m_designTrackingCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Property values keyed by document key and property name. An empty string records a
        /// missing or unreadable property.
        /// </summary>
        private readonly Dictionary<string, string> m_propertyValueCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Key of the content the tooltip currently shows. Setting it to null forces the next query
        /// to rebuild the text even over the same target.
        /// </summary>
        private string? m_lastTooltipContentKey;
        /// <summary>
        /// Identity of the last highlighted target, which lets UpdateHighlight skip rebuilding the
        /// highlight set while the cursor stays on the same thing.
        /// </summary>
        private object? m_lastHighlightEntity;
        private string? m_lastHighlightDocumentKey;
        private string? m_lastHighlightOccurrenceKey;

        /// <summary>
        /// Minimum cursor travel in view pixels before a new query runs. HasSignificantHoverMove
        /// compares it squared.
        /// </summary>
        private const double HoverMoveThresholdPixels = 8d;

        /// <summary>
        /// Returns a quantity line only when the active document is an assembly. Component priority
        /// uses the structured BOM view and part priority uses the parts-only view. Results,
        /// including misses, are cached per key, and any exception is logged and yields null.
        /// </summary>
        private string? TryGetBomQuantityLine(Document? activeDocument, Document? hoverDocument, object? highlightEntity)
        {
            if (activeDocument is not AssemblyDocument assembly || hoverDocument == null)
                return null;

            try
            {
                // The priority is read once so that the cache key and the branch below always
                // agree on the mode.
                var selectionPriority = GetSelectionPriority(activeDocument);
                string cacheKey = BuildBomQuantityCacheKey(activeDocument, hoverDocument, highlightEntity, selectionPriority);
                if (!string.IsNullOrWhiteSpace(cacheKey)
                    && m_bomQuantityCache.TryGetValue(cacheKey, out string? cachedValue))
                {
                    // A cached empty string means an earlier lookup found no row, so the row
                    // search is not repeated.
                    return string.IsNullOrWhiteSpace(cachedValue) ? null : cachedValue;
                }

                var bom = assembly.ComponentDefinition?.BOM;
                if (bom == null)
                    return null;

                // Any other priority, such as face/edge, produces no quantity line.
                string? quantityLine = selectionPriority switch
                {
                    SelectionPriorityEnum.kComponentSelectionPriority => TryGetComponentBomQuantityLine(bom, highlightEntity),
                    SelectionPriorityEnum.kPartSelectionPriority => TryGetPartBomQuantityLine(bom, hoverDocument),
                    _ => null
                };

                // Null is stored as empty so that repeated hovers over items without a BOM row
                // skip the recursive search. Entries are skipped only when the key is blank, as it
                // is for unsupported priorities.
                if (!string.IsNullOrWhiteSpace(cacheKey))
                    m_bomQuantityCache[cacheKey] = quantityLine ?? string.Empty;

                return quantityLine;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(HoverButton), $"{nameof(TryGetBomQuantityLine)} failed.", ex);
                return null;
            }
        }

        /// <summary>
        /// Maps the hovered entity to its top-level occurrence, because structured BOM rows list
        /// the occurrences directly under the assembly.
        /// </summary>
        private string? TryGetComponentBomQuantityLine(BOM bom, object? highlightEntity)
        {
            // A disabled structured view yields no line; the BOM settings are read only and never
            // changed here.
            if (!bom.StructuredViewEnabled)
                return null;

            var occurrence = ResolveTopLevelOccurrenceFromEntity(highlightEntity);
            if (occurrence == null)
                return null;

            var structuredView = GetBomView(bom, BOMViewTypeEnum.kStructuredBOMViewType);
            if (structuredView == null)
                return null;

            var bomRow = FindBomRowByOccurrence(structuredView.BOMRows, occurrence);
            if (bomRow == null)
                return null;

            // Produces text like "QTY: 2" or "QTY: 2 (6)", following FormatBomQuantityValue.
            return $"QTY: {FormatBomQuantityValue(bomRow)}";
        }

        /// <summary>
        /// In part priority, the row is matched by the hovered part document instead of by
        /// occurrence, so every instance of the part shares one parts-only row.
        /// </summary>
        private string? TryGetPartBomQuantityLine(BOM bom, Document? hoverDocument)
        {
            if (!bom.PartsOnlyViewEnabled)
                return null;

            var partsOnlyView = GetBomView(bom, BOMViewTypeEnum.kPartsOnlyBOMViewType);
            if (partsOnlyView == null)
                return null;

            var bomRow = FindBomRowByDocument(partsOnlyView.BOMRows, hoverDocument);
            if (bomRow == null)
                return null;

            return $"Part QTY: {FormatBomQuantityValue(bomRow)}";
        }

        /// <summary>
        /// Shows the item quantity and adds the total only when it differs. Example: ItemQuantity 2
        /// with TotalQuantity "6" gives "2 (6)". TotalQuantity "2", or a blank one, gives just "2".
        /// The comparison is on the trimmed text and ignores case.
        /// </summary>
        private static string FormatBomQuantityValue(BOMRow bomRow)
        {
            if (bomRow == null)
                return string.Empty;

            string itemQuantity = bomRow.ItemQuantity.ToString();
            string? totalQuantity = bomRow.TotalQuantity?.Trim();
            if (!string.IsNullOrWhiteSpace(totalQuantity)
                && !string.Equals(totalQuantity, itemQuantity, StringComparison.OrdinalIgnoreCase))
            {
                return $"{itemQuantity} ({totalQuantity})";
            }

            return itemQuantity;
        }

        /// <summary>
        /// Scans the BOM views linearly, using Inventor's 1-based collection indexing, and returns
        /// the first view of the requested type, or null.
        /// </summary>
        private static BOMView? GetBomView(BOM bom, BOMViewTypeEnum viewType)
        {
            if (bom == null)
                return null;

            BOMViews bomViews = bom.BOMViews;
            for (int index = 1; index <= bomViews.Count; index++)
            {
                BOMView bomView = bomViews[index];
                if (bomView != null && bomView.ViewType == viewType)
                    return bomView;
            }

            return null;
        }

        /// <summary>
        /// Depth-first, pre-order search: a row is checked before its child rows, so a parent row
        /// that lists the occurrence wins over any nested row. A null ChildRows collection ends
        /// that branch through the guard at the top.
        /// </summary>
        private static BOMRow? FindBomRowByOccurrence(BOMRowsEnumerator? bomRows, ComponentOccurrence occurrence)
        {
            if (bomRows == null || occurrence == null)
                return null;

            for (int index = 1; index <= bomRows.Count; index++)
            {
                BOMRow row = bomRows[index];
                if (BomRowContainsOccurrence(row, occurrence))
                    return row;

                BOMRow? childMatch = FindBomRowByOccurrence(row.ChildRows, occurrence);
                if (childMatch != null)
                    return childMatch;
            }

            return null;
        }

        /// <summary>
        /// Same pre-order search as FindBomRowByOccurrence, but it matches rows by the documents of
        /// their component definitions.
        /// </summary>
        private static BOMRow? FindBomRowByDocument(BOMRowsEnumerator? bomRows, Document? document)
        {
            if (bomRows == null || document == null)
                return null;

            for (int index = 1; index <= bomRows.Count; index++)
            {
                BOMRow row = bomRows[index];
                if (BomRowContainsDocument(row, document))
                    return row;

                BOMRow? childMatch = FindBomRowByDocument(row.ChildRows, document);
                if (childMatch != null)
                    return childMatch;
            }

            return null;
        }

        /// <summary>
        /// Matches through IsSameOccurrence, that is by name and definition document, not by
        /// reference identity of the COM objects.
        /// </summary>
        private static bool BomRowContainsOccurrence(BOMRow bomRow, ComponentOccurrence occurrence)
        {
            if (bomRow == null || occurrence == null)
                return false;

            ComponentOccurrencesEnumerator occurrences = bomRow.ComponentOccurrences;
            for (int index = 1; index <= occurrences.Count; index++)
            {
                if (IsSameOccurrence(occurrences[index], occurrence))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A row matches when any of its component definitions belongs to a document with the same
        /// key as the hovered document, compared ignoring case.
        /// </summary>
        private static bool BomRowContainsDocument(BOMRow bomRow, Document? document)
        {
            if (bomRow == null || document == null)
                return false;

            string expectedKey = DocumentThumbnailHelper.GetDocumentKey(document);
            ComponentDefinitionsEnumerator definitions = bomRow.ComponentDefinitions;
            for (int index = 1; index <= definitions.Count; index++)
            {
                Document? rowDocument = definitions[index].Document as Document;
                if (string.Equals(DocumentThumbnailHelper.GetDocumentKey(rowDocument), expectedKey, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Two occurrences count as the same when both their names and their definition document
        /// keys are equal, ignoring case. A null on either side never matches.
        /// </summary>
        private static bool IsSameOccurrence(ComponentOccurrence? left, ComponentOccurrence? right)
        {
            if (left == null || right == null)
                return false;

            return string.Equals(left.Name, right.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    DocumentThumbnailHelper.GetDocumentKey(left.Definition.Document as Document),
                    DocumentThumbnailHelper.GetDocumentKey(right.Definition.Document as Document),
                    StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Full hover queries run at most once every 90 ms; moves in between only reposition the
        /// tooltip.
        /// </summary>
        private static readonly TimeSpan s_hoverQueryInterval = TimeSpan.FromMilliseconds(90); // Throttle to avoid performance issues

        /// <summary>
        /// The base class receives the command's display name, internal name, command type, client
        /// id, descriptions, display mode and help link.
        /// </summary>
        public HoverButton(string clientId) : base(
            "Hover",
            "PropertyTools:PropertyTools:HoverCmd",
            CommandTypesEnum.kShapeEditCmdType,
            clientId,
            "Activates live inspection: hover over any component to see its configured properties and quantity, and — if enabled — a thumbnail. Every instance of the component is highlighted across the assembly.",
            "Shows the properties of the component under the cursor, e.g. Part Number and Description.",
            ButtonDisplayEnum.kDisplayTextInLearningMode,
            "https://flow.example/help#7-hover")
        {
            // Unlike the base defaults, this command starts with thumbnails on and an 85% opaque
            // tooltip.
            m_showThumbnail = true; // Override default to make thumbnails the primary feature
            m_tooltipOpacityPercent = 85;
            RefreshAppearance();
        }

        /// <summary>
        /// Recolours the embedded icon for the current ribbon theme at 16 and 32 pixels. If the
        /// resource cannot be loaded or the button definition does not exist yet, it returns
        /// without changing anything. The temporary bitmaps are disposed when the method ends.
        /// </summary>
        internal void RefreshAppearance()
        {
            var iconColor = ThemeHelper.GetRibbonIconColor(CommandButton.InventorApplication);
            using var original16 = ThemeImageHelper.LoadResourceBitmap("Hover.png");
            if (original16 is null || ButtonDefinition is null) return;

            using var bitmap16 = ThemeImageHelper.CreateThemedBitmap(original16, 16, iconColor);
            using var bitmap32 = ThemeImageHelper.CreateThemedBitmap(original16, 32, iconColor);
            ButtonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(bitmap16);
            ButtonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(bitmap32);
        }
        protected override void OnUpdateTooltipPropertiesExtras(IReadOnlyList<(string Header, string Value)> properties)
        {
            // The configured property list changed, so cached values and the shown-content key are
            // dropped and the next query rebuilds the text.
            m_lastTooltipContentKey = null;
            m_propertyValueCache.Clear();
        }

        protected override void OnUpdateShowThumbnailExtras(bool showThumbnail)
        {
            // Toggling thumbnails invalidates the shown content and the property caches. The
            // thumbnail image itself is reloaded when the document key changes.
            m_lastTooltipContentKey = null;
            m_designTrackingCache.Clear();
            m_propertyValueCache.Clear();
        }

        protected override void OnUpdateMassDisplayOptionsExtras(
            MassDisplayUnitOption massUnit,
            MassDisplayPrecisionOption massPrecision)
        {
            // Mass unit or precision changed, so the formatted values must be rebuilt on the next
            // query.
            m_lastTooltipContentKey = null;
            m_propertyValueCache.Clear();
        }

        internal void UpdateAvailability(Document? document)
        {
            // If the new document cannot be served, any running session is stopped first, so no
            // handlers stay attached to it. The button is then disabled.
            bool enabled = MassDisplayFormatter.IsSupportedMassDocument(document);
            if (!enabled && m_isActive)
                StopHover();

            if (ButtonDefinition != null)
                ButtonDefinition.Enabled = enabled;
        }

        /// <summary>
        /// The tooltip form is created once on first execution and reused by later sessions. Each
        /// execution then toggles the session on or off.
        /// </summary>
        protected override void OnExecute(NameValueMap context)
        {
            // Create the shared themed tooltip form on first use.
            if (m_toolTip == null)
            {
                m_toolTip = new ThemedTooltipForm(CommandButton.InventorApplication);
                m_toolTip.UpdateOpacity(m_tooltipOpacityPercent);
                m_toolTip.TooltipMouseUp += ToolTip_TooltipMouseUp;
            }

            if (m_isActive)
            {
                StopHover();
            }
            else
            {
                StartHover();
            }
        }

        private void StartHover()
        {
            // The counterpart of StopHover: everything created and subscribed here is detached
            // and released there.
            m_interactionEvents = CommandButton.InventorApplication.CommandManager.CreateInteractionEvents();
            m_mouseEvents = m_interactionEvents.MouseEvents;
            m_mouseEvents.MouseMoveEnabled = true;

            m_terminateHandler = new InteractionEventsSink_OnTerminateEventHandler(OnTerminate);
            m_mouseMoveHandler = new MouseEventsSink_OnMouseMoveEventHandler(OnMouseMove);
            m_mouseClickHandler = new MouseEventsSink_OnMouseClickEventHandler(OnMouseClick);
            m_interactionEvents.OnTerminate += m_terminateHandler;
            m_mouseEvents.OnMouseMove += m_mouseMoveHandler;
            m_mouseEvents.OnMouseClick += m_mouseClickHandler;

            m_interactionEvents.Start();
            m_isActive = true;
            // Resetting the position flag and the timestamp makes the first move of a new session
            // run a full query.
            m_hasLastHoverQueryViewPosition = false;
            m_lastHoverQueryTime = DateTime.MinValue;
            ButtonDefinition.Pressed = true;
            CommandButton.InventorApplication.StatusBarText = BuildHoverStatusText(CommandButton.InventorApplication.ActiveDocument);
        }

        /// <summary>
        /// Called from OnExecute, OnTerminate, UpdateAvailability and the Done menu item. When no
        /// interaction exists, it only closes the context menu and hides the tooltip, so repeated
        /// calls are harmless.
        /// </summary>
        private void StopHover()
        {
            DisposeContextMenu();
            m_toolTip?.HideTooltip();
            m_lastTooltipText = null;
            if (m_interactionEvents != null)
            {
                try
                {
                    // The handlers are removed before Stop is called. Any exception here, for
                    // example when Inventor has already ended the interaction, is swallowed so
                    // that the cleanup below still runs.
                    m_interactionEvents.OnTerminate -= m_terminateHandler;
                    m_mouseEvents.OnMouseMove -= m_mouseMoveHandler;
                    m_mouseEvents.OnMouseClick -= m_mouseClickHandler;
                    m_interactionEvents.Stop();
                }
                catch
                {
                    // Already stopped
                }

                // All session state is reset even if detaching failed, so a later StartHover
                // always begins from a clean state.
                m_interactionEvents = null;
                m_mouseEvents = null;
                m_mouseClickHandler = null;
                m_mouseMoveHandler = null;
                m_terminateHandler = null;
                m_isActive = false;
                m_currentHoverDoc = null;
                m_currentHoverPoint = null;
                m_currentHoverHighlightEntity = null;
                m_lastTooltipDocumentKey = null;
                m_lastTooltipContentKey = null;
                m_hasLastHoverQueryViewPosition = false;
                m_bomQuantityCache.Clear();
                m_designTrackingCache.Clear();
                m_propertyValueCache.Clear();
                // The cached thumbnail is owned by this class and disposed here. Pinned tooltips
                // read their own copies.
                m_currentThumbnail?.Dispose();
                m_currentThumbnail = null;
                m_currentThumbnailDocumentKey = null;
                ClearHighlight();
                ClearPinnedTooltips();

                try
                {
                    ButtonDefinition.Pressed = false;
                }
                catch
                {
                    // Ignore
                }
            }
        }

        /// <summary>
        /// Inventor raises this when the interaction ends from outside, for example when another
        /// command starts; the session is then torn down the same way as a manual stop.
        /// </summary>
        private void OnTerminate() // Interaction event handler — wired via API, not called directly
        {
            StopHover();
        }

        /// <summary>
        /// There are two paths. A full query runs only when at least 90 ms have passed and the
        /// cursor moved at least 8 pixels. Otherwise an existing tooltip just follows the cursor.
        /// Example: after a query at (100,100), a move to (105,104) gives distance squared 41,
        /// below 64, so it only repositions; a move to (106,106) gives 72 and queries once the
        /// interval has passed.
        /// </summary>
        private void OnMouseMove(// Interaction event handler — wired via API, not called directly
            MouseButtonEnum Button,
            ShiftStateEnum Shift,
            Point ModelPosition,
            Point2d ViewPosition,
            View View)
        {
            var now = DateTime.UtcNow;

            // Throttle mouse move queries to improve performance
            if (ViewPosition != null && View != null && (now - m_lastHoverQueryTime) >= s_hoverQueryInterval)
            {
                if (HasSignificantHoverMove(ViewPosition))
                {
                    // Time and position are recorded before the query, so a slow or failing query
                    // still throttles the moves that follow.
                    m_lastHoverQueryTime = now;
                    UpdateLastHoverQueryViewPosition(ViewPosition);

                    // Convert ViewPosition to the base context geometry coordinates
                    Inventor.Point? canvasCoords = null;
                    try
                    {
                        // Converts the 2D view position to a model point through the camera. If
                        // that throws, the ModelPosition supplied by the event is used instead.
                        canvasCoords = View.Camera.ViewToModelSpace(ViewPosition);
                    }
                    catch
                    {
                        canvasCoords = ModelPosition;
                    }

                    UpdateTooltip(canvasCoords, ViewPosition, View);
                    UpdatePinnedTooltips(View);
                    // UpdateTooltip has already placed or hidden the tooltip, so the reposition
                    // branch below is skipped.
                    return;
                }
            }

            if (m_lastTooltipText != null)
            {
                // Update position without re-querying
                var mousePos = System.Windows.Forms.Cursor.Position;
                // The tooltip sits 20 pixels right of and below the cursor, in screen coordinates.
                m_toolTip?.MoveTooltip(mousePos.X + 20, mousePos.Y + 20);
                UpdatePinnedTooltips(View);
            }
        }

        private void OnMouseClick( // Interaction event handler — wired via API, not called directly
            MouseButtonEnum Button,
            ShiftStateEnum ShiftKeys,
            Point ModelPosition,
            Point2d ViewPosition,
            View View)
        {
            // A right click always opens the context menu, even when nothing is under the cursor.
            if (Button == MouseButtonEnum.kRightMouseButton)
            {
                ShowContextMenu();
                return;
            }

            // Pinning needs a resolved document, a hit point and non-blank tooltip text from the
            // last query.
            if (Button != MouseButtonEnum.kLeftMouseButton
                || m_currentHoverDoc == null
                || m_currentHoverPoint == null
                || string.IsNullOrWhiteSpace(m_lastTooltipText))
            {
                return;
            }

            try
            {
                // An existing pin with the same key is removed first, so clicking the same target
                // again replaces its pin instead of stacking duplicates.
                string pinKey = BuildPinnedTooltipKey(m_currentHoverDoc, m_currentHoverHighlightEntity, m_lastTooltipText);
                RemovePinnedTooltip(pinKey);
                // The pin reads its own thumbnail instead of sharing m_currentThumbnail, which
                // this class disposes whenever the hovered document changes.
                var thumbnail = m_showThumbnail ? DocumentThumbnailHelper.ReadThumbnail(m_currentHoverDoc) : null;
                var pinnedTooltip = new HoverPinnedTooltip(
                    CommandButton.InventorApplication,
                    m_currentHoverPoint.Copy(),
                    m_lastTooltipText,
                    thumbnail,
                    m_tooltipOpacityPercent,
                    pinKey);
                pinnedTooltip.Clicked += PinnedTooltip_Clicked;
                pinnedTooltip.TooltipMouseUp += PinnedTooltip_TooltipMouseUp;
                m_pinnedTooltips.Add(pinnedTooltip);
                // The pin is placed right away, using the event's view or else the active view.
                pinnedTooltip.UpdatePosition(View ?? CommandButton.InventorApplication.ActiveView);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(HoverButton), $"{nameof(OnMouseClick)} failed.", ex);
            }
        }

        /// <summary>
        /// One full query: resolve the target, update the highlight, then show, reuse or hide the
        /// tooltip. Part number and description are reset to empty first and re-read only when the
        /// content changes. While the content is unchanged, the early return keeps the cached text,
        /// so the emptied fields are never used. Exceptions are logged and leave the tooltip as it
        /// was.
        /// </summary>
        private void UpdateTooltip(Point? modelPosition, Point2d? viewPosition, View view)
        {
            try
            {
                m_currentPartNumber = string.Empty;
                m_currentDescription = string.Empty;
                CommandButton.InventorApplication.StatusBarText = BuildHoverStatusText(CommandButton.InventorApplication.ActiveDocument);
                var hoverTarget = TryResolveHoverTarget(view, modelPosition);
                m_currentHoverDoc = hoverTarget.Document;
                m_currentHoverPoint = hoverTarget.Position;
                m_currentHoverHighlightEntity = hoverTarget.HighlightEntity;
                // For occurrences and faces, the highlight document is the active document. The
                // fallback resolution returns the entity's own document and no highlight entity,
                // which clears the highlight.
                UpdateHighlight(hoverTarget.HighlightDocument ?? m_currentHoverDoc, m_currentHoverHighlightEntity);
                string tooltipContentKey = BuildTooltipContentCacheKey(m_currentHoverDoc, m_currentHoverHighlightEntity, CommandButton.InventorApplication.ActiveDocument);

                // Properties are read only when nothing is shown yet or the target or selection
                // mode differs from the shown content.
                if (m_currentHoverDoc != null
                    && (string.IsNullOrWhiteSpace(m_lastTooltipText)
                        || !string.Equals(m_lastTooltipContentKey, tooltipContentKey, StringComparison.Ordinal)))
                {
                    GetPropertiesFromDocument(m_currentHoverDoc, out m_currentPartNumber, out m_currentDescription);
                }

                if (m_currentHoverDoc != null)
                {
                    string docKey = DocumentThumbnailHelper.GetDocumentKey(m_currentHoverDoc);
                    var thumbnail = GetThumbnailForCurrentDocument(docKey);

                    string? tooltipText;
                    // The content is unchanged, so the tooltip only moves with the cursor,
                    // avoiding a rebuild and reshow on every query over the same target.
                    if (!string.IsNullOrWhiteSpace(m_lastTooltipText)
                        && string.Equals(m_lastTooltipContentKey, tooltipContentKey, StringComparison.Ordinal)
                        && !string.IsNullOrEmpty(m_lastTooltipText))
                    {
                        m_lastTooltipDocumentKey = docKey;
                        var mousePos = System.Windows.Forms.Cursor.Position;
                        m_toolTip?.MoveTooltip(mousePos.X + 20, mousePos.Y + 20);
                        return;
                    }

                    // Empty text, meaning no quantity line and no non-empty property, hides the
                    // tooltip instead of showing an empty box.
                    tooltipText = BuildTooltipText();
                    if (!string.IsNullOrEmpty(tooltipText))
                    {
                        m_lastTooltipText = tooltipText;
                        m_lastTooltipDocumentKey = docKey;
                        m_lastTooltipContentKey = tooltipContentKey;
                        var mousePos = System.Windows.Forms.Cursor.Position;
                        m_toolTip?.ShowTooltip(tooltipText, mousePos.X + 20, mousePos.Y + 20, thumbnail);
                    }
                    else
                    {
                        m_toolTip?.HideTooltip();
                        m_lastTooltipText = null;
                        m_lastTooltipDocumentKey = null;
                        m_lastTooltipContentKey = null;
                    }
                }
                else
                {
                    // The ray hit nothing usable, so the highlight, tooltip and hover point are
                    // cleared. This also disables pinning until the next hit.
                    ClearHighlight();
                    m_toolTip?.HideTooltip();
                    m_lastTooltipText = null;
                    m_lastTooltipDocumentKey = null;
                    m_lastTooltipContentKey = null;
                    m_currentHoverPoint = null;
                }
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(HoverButton), $"{nameof(UpdateTooltip)} failed.", ex);
            }
        }

        /// <summary>
        /// Single-entry cache keyed by document key. When the key changes, the previous image is
        /// disposed and a new one is read. The returned image stays owned by this class, and null
        /// is returned when thumbnails are off.
        /// </summary>
        private Image? GetThumbnailForCurrentDocument(string docKey)
        {
            if (!m_showThumbnail || m_currentHoverDoc == null)
                return null;

            if (!string.Equals(m_currentThumbnailDocumentKey, docKey, StringComparison.Ordinal))
            {
                m_currentThumbnail?.Dispose();
                m_currentThumbnail = DocumentThumbnailHelper.ReadThumbnail(m_currentHoverDoc);
                m_currentThumbnailDocumentKey = docKey;
            }

            return m_currentThumbnail;
        }

        private string? BuildTooltipText()
        {
            var parts = new List<string>();

            // The quantity line, when present, always comes first. Example result: "QTY: 2
            // (6)\nPart Number: A-100\nDescription: Bracket".
            string? quantityLine = TryGetBomQuantityLine(CommandButton.InventorApplication.ActiveDocument, m_currentHoverDoc, m_currentHoverHighlightEntity);
            if (!string.IsNullOrWhiteSpace(quantityLine))
                parts.Add(quantityLine);

            // Each configured property is added in its configured order with its display label,
            // and empty values are dropped. A non-null but empty list yields only the quantity
            // line.
            if (m_tooltipProperties != null)
            {
                foreach (var (propertyName, displayLabel) in m_tooltipProperties)
                {
                    string? value = ReadPropertyValue(m_currentHoverDoc, propertyName);
                    if (!string.IsNullOrEmpty(value))
                        parts.Add($"{displayLabel}: {value}");
                }
            }
            else
            {
                // Fallback: show Part Number and Description (default configured properties)
                if (!string.IsNullOrEmpty(m_currentPartNumber))
                    parts.Add($"Part Number: {m_currentPartNumber}");
                if (!string.IsNullOrEmpty(m_currentDescription))
                    parts.Add($"Description: {m_currentDescription}");
            }

            return string.Join("\n", parts);
        }

        /// <summary>
        /// Reads part number and description from the design tracking property set, caching them
        /// per document key. Each property is read in its own try, so a failure on one still keeps
        /// the other. The result, including empty strings after a failure, is cached so the
        /// document is not read again.
        /// </summary>
        private void GetPropertiesFromDocument(Document? doc, out string partNumber, out string description)
        {
            partNumber = string.Empty;
            description = string.Empty;

            if (doc == null) return;

            string documentKey = DocumentThumbnailHelper.GetDocumentKey(doc);
            if (!string.IsNullOrWhiteSpace(documentKey)
                && m_designTrackingCache.TryGetValue(documentKey, out var cachedProps))
            {
                partNumber = cachedProps.PartNumber;
                description = cachedProps.Description;
                return;
            }

            try
            {
                var propSets = doc.PropertySets;
                var designTrackingPropSet = propSets["Design Tracking Properties"];

                if (designTrackingPropSet != null)
                {
                    try
                    {
                        // The cast throws when the value is not a string; the catch leaves the
                        // empty default.
                        partNumber = (string)designTrackingPropSet["Part Number"].Value;
                    }
                    catch { }

                    try
                    {
                        description = (string)designTrackingPropSet["Description"].Value;
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(HoverButton), $"{nameof(GetPropertiesFromDocument)} failed.", ex);
            }

            if (!string.IsNullOrWhiteSpace(documentKey))
                m_designTrackingCache[documentKey] = (partNumber ?? string.Empty, description ?? string.Empty);
        }

        /// <summary>
        /// Scans every property set and takes the first property whose name matches, ignoring case.
        /// Found values, misses and failures are all cached, misses and failures as empty, so the
        /// scan runs once per document and property. The mass special property returns null and
        /// never appears in the hover text.
        /// </summary>
        private string? ReadPropertyValue(Document? doc, string propertyName)
        {
            if (doc == null || string.IsNullOrWhiteSpace(propertyName))
                return null;
            if (SpecialPropertyCatalog.TryGet(propertyName, out var specialDefinition)
                && string.Equals(specialDefinition.Name, "¤ Physical Mass", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string cacheKey = BuildPropertyValueCacheKey(doc, propertyName);
            if (!string.IsNullOrWhiteSpace(cacheKey) && m_propertyValueCache.TryGetValue(cacheKey, out string? cachedValue))
                return string.IsNullOrWhiteSpace(cachedValue) ? null : cachedValue;

            try
            {
                foreach (PropertySet propSet in doc.PropertySets)
                {
                    foreach (Property prop in propSet)
                    {
                        if (string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                        {
                            string? resolvedValue = prop.Value?.ToString();
                            if (!string.IsNullOrWhiteSpace(cacheKey))
                                m_propertyValueCache[cacheKey] = resolvedValue ?? string.Empty;
                            return resolvedValue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The log is rate-limited per property name, so a property that always fails does
                // not flood the log on every move.
                PropertyToolsLog.WriteRateLimited(nameof(HoverButton), $"{nameof(ReadPropertyValue)} failed for '{propertyName}'.", ex, $"{nameof(HoverButton)}|{nameof(ReadPropertyValue)}|{propertyName}");
            }

            if (!string.IsNullOrWhiteSpace(cacheKey))
                m_propertyValueCache[cacheKey] = string.Empty;
            return null;
        }

        /// <summary>
        /// Casts a ray through the cursor and returns the visible hit nearest to the cursor's model
        /// point, with its document, hit point, highlight entity and highlight document. Only part
        /// and assembly documents are handled. A miss or an exception returns four nulls.
        /// </summary>
        private (Document? Document, Point? Position, object? HighlightEntity, Document? HighlightDocument) TryResolveHoverTarget(View? view, Point? modelPosition)
        {
            if (view == null || modelPosition == null)
                return (null, null, null, null);

            try
            {
                Document? activeDocument = CommandButton.InventorApplication.ActiveDocument;
                AssemblyDocument? assemblyDocument = activeDocument as AssemblyDocument;
                PartDocument? partDocument = activeDocument as PartDocument;
                if (assemblyDocument is null && partDocument is null)
                    return (null, null, null, null);
                var selectionPriority = GetSelectionPriority(activeDocument);

                var camera = view.Camera;
                Point rayStart;
                UnitVector rayDirection;

                // With a perspective camera, the ray starts at the eye and passes through the
                // cursor's model point.
                if (camera.Perspective)
                {
                    rayStart = camera.Eye;
                    rayDirection = camera.Eye.VectorTo(modelPosition).AsUnitVector();
                }
                else
                {
                    // With an orthographic camera, every ray is parallel to the eye-to-target
                    // direction. The start point is moved 10000 model units back from the cursor
                    // point along that direction, so geometry between the camera and that point is
                    // still hit.
                    rayDirection = camera.Eye.VectorTo(camera.Target).AsUnitVector();
                    rayStart = modelPosition.Copy();
                    var translationVector = rayDirection.AsVector();
                    translationVector.ScaleBy(-10000);
                    rayStart.TranslateBy(translationVector);
                }

                        ObjectsEnumerator? entities = null;
                        ObjectsEnumerator? hitPoints = null;

                if (assemblyDocument != null)
                {
                    // The 0.001 argument is the ray's proximity tolerance. Entities and hit points
                    // come back as parallel collections.
                    assemblyDocument.ComponentDefinition.FindUsingRay(rayStart, rayDirection, 0.001, out entities, out hitPoints);
                }
                else
                {
                    partDocument!.ComponentDefinition.FindUsingRay(rayStart, rayDirection, 0.001, out entities, out hitPoints);
                }

                if (entities is null || hitPoints is null || entities.Count == 0 || hitPoints.Count == 0)
                    return (null, null, null, null);

                double closestDistance = double.MaxValue;
                Document? closestDocument = null;
                Point? closestPoint = null;
                object? closestHighlightEntity = null;
                Document? closestHighlightDocument = null;

                // Only the common length is used, so each entity index always has a matching hit
                // point. The indexes are 1-based.
                int sampleCount = Math.Min(entities.Count, hitPoints.Count);
                for (int i = 1; i <= sampleCount; i++)
                {
                    object entity = entities[i];
                    // Hits inside hidden or suppressed occurrences are skipped, so the ray can
                    // pick what lies behind them.
                    if (!IsEntityVisibleForHover(entity))
                        continue;

                    var hoverResolution = ResolveHoverTargetFromEntity(entity, selectionPriority, activeDocument);
                    Document? candidateDocument = hoverResolution.Document;
                    object? candidateHighlightEntity = hoverResolution.HighlightEntity;
                    Document? candidateHighlightDocument = hoverResolution.HighlightDocument;
                    if (candidateDocument == null || hitPoints[i] is not Point hitPoint)
                        continue;

                    // Distance is measured to the cursor's model point, not to the ray start. With
                    // the strict comparison, the earlier hit wins a tie.
                    double distance = hitPoint.DistanceTo(modelPosition);
                    if (distance < closestDistance)
                    {
                        closestDistance = distance;
                        closestDocument = candidateDocument;
                        closestPoint = hitPoint;
                        closestHighlightEntity = candidateHighlightEntity;
                        closestHighlightDocument = candidateHighlightDocument;
                    }
                }

                return (closestDocument, closestPoint, closestHighlightEntity, closestHighlightDocument);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.WriteRateLimited(nameof(HoverButton), $"{nameof(TryResolveHoverTarget)} failed.", ex, $"{nameof(HoverButton)}|{nameof(TryResolveHoverTarget)}");
            }

            return (null, null, null, null);
        }

        /// <summary>
        /// Prefers the document key plus the model state, then the tooltip text plus the model
        /// state, then the text alone. Example: document key K and model state M give
        /// "K|ModelState=M"; with no model state it is just "K".
        /// </summary>
        private static string BuildPinnedTooltipKey(
            Document document,
            object? highlightEntity,
            string? tooltipText)
        {
            string documentKey = DocumentThumbnailHelper.GetDocumentKey(document);
            string modelStateKey = BuildHoverModelStateKey(highlightEntity);
            if (!string.IsNullOrWhiteSpace(documentKey))
                return string.IsNullOrWhiteSpace(modelStateKey)
                    ? documentKey
                    : $"{documentKey}|ModelState={modelStateKey}";

            if (!string.IsNullOrWhiteSpace(modelStateKey))
                return $"{tooltipText ?? string.Empty}|ModelState={modelStateKey}";

            return tooltipText ?? string.Empty;
        }

        protected override void OnPinnedTooltipClicked(object? sender, EventArgs e)
        {
            if (sender is not HoverPinnedTooltip tooltip)
                return;

            // The tooltip is unsubscribed and disposed only when it was still in the list, so a
            // repeated click event cannot dispose it twice.
            if (m_pinnedTooltips.Remove(tooltip))
            {
                tooltip.Clicked -= PinnedTooltip_Clicked;
                tooltip.TooltipMouseUp -= PinnedTooltip_TooltipMouseUp;
                tooltip.Dispose();
            }
        }

        protected override void ShowContextMenu()
        {
            // The menu is rebuilt on each right click after the previous one is disposed. "Clear
            // info tooltips" appears only while pins exist.
            DisposeContextMenu();

            m_contextMenu = new ContextMenuStrip();
            m_contextMenu.Closed += ContextMenu_Closed;
            m_contextMenu.Items.Add("Done", null, (_, _) =>
            {
                StopHover();
            });

            if (m_pinnedTooltips.Count > 0)
            {
                m_contextMenu.Items.Add("Clear info tooltips", null, (_, _) =>
                {
                    ClearPinnedTooltips();
                });
            }

            m_contextMenu.Show(System.Windows.Forms.Cursor.Position);
        }

        /// <summary>
        /// Nothing is rebuilt when the document key matches and either the same entity object or
        /// the same occurrence group key was highlighted last time, so moving between instances of
        /// one part in one model state keeps the highlight. The set is reused for the same document
        /// object and recreated otherwise. The last-target fields are updated only after the set is
        /// filled, and a null document or entity clears the highlight.
        /// </summary>
        private void UpdateHighlight(Document? highlightDocument, object? highlightEntity)
        {
            try
            {
                if (highlightDocument == null || highlightEntity == null)
                {
                    ClearHighlight();
                    return;
                }

                string documentKey = DocumentThumbnailHelper.GetDocumentKey(highlightDocument);
                string? occurrenceGroupKey = highlightEntity is ComponentOccurrence occurrence
                    ? BuildOccurrenceGroupKey(occurrence)
                    : null;

                if (string.Equals(m_lastHighlightDocumentKey, documentKey, StringComparison.OrdinalIgnoreCase)
                    && (ReferenceEquals(m_lastHighlightEntity, highlightEntity)
                        || (!string.IsNullOrWhiteSpace(occurrenceGroupKey)
                            && string.Equals(m_lastHighlightOccurrenceKey, occurrenceGroupKey, StringComparison.OrdinalIgnoreCase)))
                    && m_highlightSet != null)
                {
                    return;
                }

                // The early exit compares document keys, but reuse of the set requires the very
                // same document object, because the set belongs to that document.
                if (!ReferenceEquals(m_highlightDocument, highlightDocument) || m_highlightSet == null)
                {
                    ClearHighlight();
                    m_highlightDocument = highlightDocument;
                    m_highlightSet = highlightDocument.HighlightSets.Add();
                }

                m_highlightSet.Clear();
                var entitiesToHighlight = CollectHighlightEntities(highlightDocument, highlightEntity);
                if (entitiesToHighlight.Count == 0)
                {
                    m_highlightSet.AddItem(highlightEntity);
                    return;
                }

                foreach (object entityToHighlight in entitiesToHighlight)
                    m_highlightSet.AddItem(entityToHighlight);

                m_lastHighlightEntity = highlightEntity;
                m_lastHighlightDocumentKey = documentKey;
                m_lastHighlightOccurrenceKey = occurrenceGroupKey;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.WriteRateLimited(nameof(HoverButton), $"{nameof(UpdateHighlight)} failed.", ex, $"{nameof(HoverButton)}|{nameof(UpdateHighlight)}");
            }
        }

        /// <summary>
        /// Late-bound property read through reflection on a COM object. It returns null when the
        /// target or name is missing, or when the get throws, for example because the object lacks
        /// the property.
        /// </summary>
        private static object? TryReadProperty(object? target, string propertyName)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName))
                return null;

            try
            {
                return target.GetType().InvokeMember(
                    propertyName,
                    BindingFlags.GetProperty,
                    null,
                    target,
                    null);
            }
            catch
            {
                return null;
            }
        }

        private static string TryReadStringProperty(object? target, string propertyName)
        {
            return TryReadProperty(target, propertyName)?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Clears and deletes the highlight set. The fields are reset even if the COM calls throw,
        /// so the next UpdateHighlight creates a fresh set.
        /// </summary>
        private void ClearHighlight()
        {
            try
            {
                m_highlightSet?.Clear();
                m_highlightSet?.Delete();
            }
            catch
            {
                // Ignore stale Inventor objects during close/cleanup.
            }
            m_highlightSet = null;
            m_highlightDocument = null;
        }

        /// <summary>
        /// Reads SelectionPriority late-bound and accepts it boxed either as an int or as the enum.
        /// A null document, a failed read or any other value type gives part priority.
        /// </summary>
        private static SelectionPriorityEnum GetSelectionPriority(Document? document)
        {
            if (document == null)
                return SelectionPriorityEnum.kPartSelectionPriority;

            try
            {
                dynamic? dynamicDocument = document;
                object? rawPriority = dynamicDocument?.SelectionPriority;
                if (rawPriority is int intPriority)
                    return (SelectionPriorityEnum)intPriority;
                if (rawPriority is SelectionPriorityEnum enumPriority)
                    return enumPriority;
            }
            catch
            {
                // Fall back to document-based defaults below.
            }

            if (document is PartDocument)
                return SelectionPriorityEnum.kPartSelectionPriority;

            return SelectionPriorityEnum.kPartSelectionPriority;
        }

        /// <summary>
        /// The status bar names the current selection mode and is refreshed on every full query, so
        /// a mode change shows on the next move.
        /// </summary>
        private static string BuildHoverStatusText(Document? document)
        {
            if (document == null)
                return "Flow Hover Active.";

            string selectionMode = GetSelectionPriority(document) switch
            {
                SelectionPriorityEnum.kEdgeAndFaceSelectionPriority => "Face/Edge Priority",
                SelectionPriorityEnum.kComponentSelectionPriority => "Component Priority",
                _ => document is AssemblyDocument ? "Part Priority" : "Part Priority"
            };

            return $"Flow Hover Active [{selectionMode}].";
        }

        /// <summary>
        /// The key combines the active document, the priority and the target. For component
        /// priority the target is the top-level occurrence's definition key and name, giving for
        /// example "A|kComponentSelectionPriority|D|Bolt:1". For part priority it is the hovered
        /// document key. Other priorities, or blank keys, return empty, which disables caching.
        /// </summary>
        private static string BuildBomQuantityCacheKey(
            Document? activeDocument,
            Document? hoverDocument,
            object? highlightEntity,
            SelectionPriorityEnum selectionPriority)
        {
            string activeDocumentKey = DocumentThumbnailHelper.GetDocumentKey(activeDocument);
            string hoverDocumentKey = DocumentThumbnailHelper.GetDocumentKey(hoverDocument);
            string targetKey = selectionPriority switch
            {
                SelectionPriorityEnum.kComponentSelectionPriority => BuildOccurrenceReferenceKey(ResolveTopLevelOccurrenceFromEntity(highlightEntity)),
                SelectionPriorityEnum.kPartSelectionPriority => hoverDocumentKey,
                _ => string.Empty
            };

            if (string.IsNullOrWhiteSpace(activeDocumentKey) || string.IsNullOrWhiteSpace(targetKey))
                return string.Empty;

            return $"{activeDocumentKey}|{selectionPriority}|{targetKey}";
        }

        /// <summary>
        /// Occurrence names are unique only within their parent, so the definition document key is
        /// prefixed. An empty definition key gives an empty result.
        /// </summary>
        private static string BuildOccurrenceReferenceKey(ComponentOccurrence? occurrence)
        {
            if (occurrence == null)
                return string.Empty;

            string definitionDocumentKey = DocumentThumbnailHelper.GetDocumentKey(occurrence.Definition.Document as Document);
            if (string.IsNullOrWhiteSpace(definitionDocumentKey))
                return string.Empty;

            return $"{definitionDocumentKey}|{occurrence.Name}";
        }

        /// <summary>
        /// Returns true when there is no previous query position or no current position. Otherwise
        /// it compares squared distances, which avoids a square root.
        /// </summary>
        private bool HasSignificantHoverMove(Point2d viewPosition)
        {
            if (viewPosition == null || !m_hasLastHoverQueryViewPosition)
                return true;

            double deltaX = viewPosition.X - m_lastHoverQueryViewX;
            double deltaY = viewPosition.Y - m_lastHoverQueryViewY;
            double distanceSquared = (deltaX * deltaX) + (deltaY * deltaY);
            double thresholdSquared = HoverMoveThresholdPixels * HoverMoveThresholdPixels;
            return distanceSquared >= thresholdSquared;
        }

        private void UpdateLastHoverQueryViewPosition(Point2d viewPosition)
        {
            if (viewPosition == null)
            {
                m_hasLastHoverQueryViewPosition = false;
                return;
            }

            m_lastHoverQueryViewX = viewPosition.X;
            m_lastHoverQueryViewY = viewPosition.Y;
            m_hasLastHoverQueryViewPosition = true;
        }

        /// <summary>
        /// The content key is the pin key plus the selection mode, so changing the priority
        /// rebuilds the text even over the same target. Null text is passed so that the key depends
        /// only on the target. If that is blank, the key is just the mode name.
        /// </summary>
        private static string BuildTooltipContentCacheKey(
            Document? document,
            object? highlightEntity,
            Document? activeDocument)
        {
            if (document == null)
                return string.Empty;

            string targetKey = BuildPinnedTooltipKey(document, highlightEntity, null);
            string selectionMode = GetSelectionPriority(activeDocument).ToString();
            if (!string.IsNullOrWhiteSpace(targetKey))
                return $"{targetKey}|Selection={selectionMode}";

            return selectionMode;
        }

        /// <summary>
        /// An empty document key or property name gives an empty key, and such values are then
        /// neither read from nor written to the cache.
        /// </summary>
        private static string BuildPropertyValueCacheKey(Document? document, string propertyName)
        {
            string documentKey = DocumentThumbnailHelper.GetDocumentKey(document);
            if (string.IsNullOrWhiteSpace(documentKey) || string.IsNullOrWhiteSpace(propertyName))
                return string.Empty;

            return $"{documentKey}|{propertyName}";
        }

        /// <summary>
        /// Checks in a fixed order. Component priority maps to the top-level occurrence, and
        /// face/edge priority maps to the face. In an assembly, part priority then maps to the
        /// innermost occurrence. Otherwise a face, and finally the entity's own document with no
        /// highlight entity. The active document is the highlight document for every case except
        /// the last.
        /// </summary>
        private static (Document? Document, object? HighlightEntity, Document? HighlightDocument) ResolveHoverTargetFromEntity(
            object entity,
            SelectionPriorityEnum selectionPriority,
            Document? activeDocument)
        {
            if (selectionPriority == SelectionPriorityEnum.kComponentSelectionPriority)
            {
                var occurrence = ResolveTopLevelOccurrenceFromEntity(entity);
                if (occurrence != null)
                    return (occurrence.Definition.Document as Document, occurrence, activeDocument);
            }

            if (selectionPriority == SelectionPriorityEnum.kEdgeAndFaceSelectionPriority)
            {
                Inventor.Face? priorityFace = ResolveFaceFromEntity(entity);
                if (priorityFace != null)
                    return (ResolveDocumentFromEntity(priorityFace), priorityFace, activeDocument);
            }

            if (activeDocument is AssemblyDocument)
            {
                var occurrence = ResolveLeafOccurrenceFromEntity(entity);
                if (occurrence != null)
                    return (occurrence.Definition.Document as Document, occurrence, activeDocument);
            }

            var face = ResolveFaceFromEntity(entity);
            if (face != null)
            {
                Document? faceDocument = ResolveDocumentFromEntity(face);
                return (faceDocument, face, activeDocument);
            }

            Document? fallbackDocument = ResolveDocumentFromEntity(entity);
            return (fallbackDocument, null, fallbackDocument);
        }

        /// <summary>
        /// Entities that belong to no occurrence, as in a part document, always count as visible.
        /// </summary>
        private static bool IsEntityVisibleForHover(object entity)
        {
            var occurrence = ResolveLeafOccurrenceFromEntity(entity);
            return occurrence == null || IsOccurrenceVisibleForHover(occurrence);
        }

        /// <summary>
        /// Walks up through the parent occurrences; a suppressed or invisible occurrence at any
        /// level hides the entity. If a property read throws, the occurrence is treated as visible.
        /// </summary>
        private static bool IsOccurrenceVisibleForHover(ComponentOccurrence occurrence)
        {
            if (occurrence == null)
                return false;

            try
            {
                var current = occurrence;
                while (current != null)
                {
                    if (current.Suppressed || !current.Visible)
                        return false;

                    current = current.ParentOccurrence;
                }
            }
            catch
            {
                return true;
            }

            return true;
        }

        /// <summary>
        /// Climbs ParentOccurrence from the innermost occurrence to the root. If a read throws, the
        /// highest occurrence reached so far is returned.
        /// </summary>
        private static ComponentOccurrence? ResolveTopLevelOccurrenceFromEntity(object? entity)
        {
            var leafOccurrence = ResolveLeafOccurrenceFromEntity(entity);
            if (leafOccurrence == null)
                return null;

            ComponentOccurrence current = leafOccurrence;
            try
            {
                while (current.ParentOccurrence != null)
                    current = current.ParentOccurrence;
            }
            catch
            {
            }

            return current;
        }

        /// <summary>
        /// Tries several ways to find the innermost occurrence, in order: the entity itself, a
        /// late-bound ContainingOccurrence (followed again when it is not an occurrence), the
        /// parent of a face's or body's surface body, and finally the entity's NativeObject. Each
        /// recursion requires a different object, which prevents looping on self-references. It
        /// returns null when all of them fail.
        /// </summary>
        private static ComponentOccurrence? ResolveLeafOccurrenceFromEntity(object? entity)
        {
            try
            {
                if (entity is ComponentOccurrence directOccurrence)
                    return directOccurrence;

                object? containingOccurrence = entity?.GetType().InvokeMember(
                    "ContainingOccurrence",
                    BindingFlags.GetProperty,
                    null,
                    entity,
                    null);
                if (containingOccurrence is ComponentOccurrence occurrence)
                    return occurrence;

                if (containingOccurrence != null && !ReferenceEquals(containingOccurrence, entity))
                {
                    var nestedOccurrence = ResolveLeafOccurrenceFromEntity(containingOccurrence);
                    if (nestedOccurrence != null)
                        return nestedOccurrence;
                }
            }
            catch
            {
            }

            try
            {
                if (entity is Face face && face.Parent is SurfaceBody faceBody)
                {
                    if (faceBody.Parent is ComponentOccurrence occurrence)
                        return occurrence;
                }

                if (entity is SurfaceBody surfaceBody
                    && surfaceBody.Parent is ComponentOccurrence surfaceBodyOccurrence)
                {
                    return surfaceBodyOccurrence;
                }
            }
            catch
            {
            }

            try
            {
                object? nativeObject = entity == null ? null : ((dynamic)entity).NativeObject;
                if (nativeObject != null && !ReferenceEquals(nativeObject, entity))
                    return ResolveLeafOccurrenceFromEntity(nativeObject);
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Accepts a face directly or through the entity's NativeObject; anything else, or a failed
        /// read, gives null.
        /// </summary>
        private static Inventor.Face? ResolveFaceFromEntity(object? entity)
        {
            try
            {
                if (entity is Face face)
                    return face;

                object? nativeObject = entity == null ? null : ((dynamic)entity).NativeObject;
                if (nativeObject is Face nativeFace)
                    return nativeFace;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Finds the owning document through an occurrence's definition, a surface body's parent, a
        /// face's body, a component definition or, as a last resort, the NativeObject. It returns
        /// null when nothing resolves or a read throws.
        /// </summary>
        private static Document? ResolveDocumentFromEntity(object? entity)
        {
            try
            {
                if (entity is ComponentOccurrence occurrence)
                    return occurrence.Definition.Document as Document;

                if (entity is SurfaceBody surfaceBody)
                {
                    if (surfaceBody.Parent is ComponentOccurrence bodyOccurrence)
                        return bodyOccurrence.Definition.Document as Document;

                    if (surfaceBody.Parent is ComponentDefinition bodyDefinition)
                        return bodyDefinition.Document as Document;
                }

                if (entity is Face face && face.Parent is SurfaceBody faceBody)
                    return ResolveDocumentFromEntity(faceBody);

                if (entity is ComponentDefinition definition)
                    return definition.Document as Document;

                object? nativeObject = entity == null ? null : ((dynamic)entity).NativeObject;
                if (nativeObject != null && !ReferenceEquals(nativeObject, entity))
                    return ResolveDocumentFromEntity(nativeObject);
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// For an occurrence in an assembly, collects every visible occurrence sharing its group
        /// key, so all instances light up together. A top-level occurrence is compared only with
        /// top-level occurrences, and a nested one only with leaf occurrences of the whole tree.
        /// The result is never empty, because it falls back to the hovered entity itself.
        /// </summary>
        private static List<object> CollectHighlightEntities(Document highlightDocument, object highlightEntity)
        {
            var entities = new List<object>();
            if (highlightDocument is not AssemblyDocument assemblyDocument
                || highlightEntity is not ComponentOccurrence topLevelOccurrence)
            {
                entities.Add(highlightEntity);
                return entities;
            }

            string occurrenceKey = BuildOccurrenceGroupKey(topLevelOccurrence);
            if (string.IsNullOrWhiteSpace(occurrenceKey))
            {
                entities.Add(highlightEntity);
                return entities;
            }

            try
            {
                if (topLevelOccurrence.ParentOccurrence == null)
                {
                    AddMatchingTopLevelOccurrences(assemblyDocument.ComponentDefinition?.Occurrences, occurrenceKey, entities);
                }
                else
                {
                    AddMatchingLeafOccurrences(assemblyDocument.ComponentDefinition?.Occurrences, occurrenceKey, entities);
                }
            }
            catch
            {
            }

            if (entities.Count == 0)
                entities.Add(highlightEntity);

            return entities;
        }

        /// <summary>
        /// Compares only the assembly's direct occurrences, skipping hidden or suppressed ones;
        /// subassemblies are matched as whole occurrences.
        /// </summary>
        private static void AddMatchingTopLevelOccurrences(
            ComponentOccurrences? occurrences,
            string targetOccurrenceKey,
            List<object> entities)
        {
            if (occurrences == null || string.IsNullOrWhiteSpace(targetOccurrenceKey))
                return;

            for (int index = 1; index <= occurrences.Count; index++)
            {
                ComponentOccurrence? occurrence = occurrences[index];
                if (occurrence == null || !IsOccurrenceVisibleForHover(occurrence))
                    continue;

                string candidateKey = BuildOccurrenceGroupKey(occurrence);
                if (string.Equals(candidateKey, targetOccurrenceKey, StringComparison.OrdinalIgnoreCase))
                    entities.Add(occurrence);
            }
        }

        private static void AddMatchingLeafOccurrences(
            ComponentOccurrences? occurrences,
            string targetOccurrenceKey,
            List<object> entities)
        {
            if (occurrences == null)
                return;

            AddMatchingLeafOccurrencesFromCollection(occurrences, targetOccurrenceKey, entities);
        }

        /// <summary>
        /// Occurrences with children are descended into and never matched themselves, so only
        /// leaves are compared. A hidden or suppressed occurrence skips its entire subtree.
        /// </summary>
        private static void AddMatchingLeafOccurrencesFromCollection(
            ComponentOccurrences? occurrences,
            string targetOccurrenceKey,
            List<object> entities)
        {
            if (occurrences == null || string.IsNullOrWhiteSpace(targetOccurrenceKey))
                return;

            for (int index = 1; index <= occurrences.Count; index++)
            {
                ComponentOccurrence? occurrence = occurrences[index];
                if (occurrence == null || !IsOccurrenceVisibleForHover(occurrence))
                    continue;

                if (occurrence.SubOccurrences != null && occurrence.SubOccurrences.Count > 0)
                    AddMatchingLeafOccurrencesFromEnumerator(occurrence.SubOccurrences, targetOccurrenceKey, entities);
                else if (string.Equals(BuildOccurrenceGroupKey(occurrence), targetOccurrenceKey, StringComparison.OrdinalIgnoreCase))
                    entities.Add(occurrence);
            }
        }

        /// <summary>
        /// Same walk as AddMatchingLeafOccurrencesFromCollection, written for the enumerator type
        /// that SubOccurrences returns.
        /// </summary>
        private static void AddMatchingLeafOccurrencesFromEnumerator(
            ComponentOccurrencesEnumerator? occurrences,
            string targetOccurrenceKey,
            List<object> entities)
        {
            if (occurrences == null || string.IsNullOrWhiteSpace(targetOccurrenceKey))
                return;

            for (int index = 1; index <= occurrences.Count; index++)
            {
                ComponentOccurrence? occurrence = occurrences[index];
                if (occurrence == null || !IsOccurrenceVisibleForHover(occurrence))
                    continue;

                if (occurrence.SubOccurrences != null && occurrence.SubOccurrences.Count > 0)
                    AddMatchingLeafOccurrencesFromEnumerator(occurrence.SubOccurrences, targetOccurrenceKey, entities);
                else if (string.Equals(BuildOccurrenceGroupKey(occurrence), targetOccurrenceKey, StringComparison.OrdinalIgnoreCase))
                    entities.Add(occurrence);
            }
        }

        /// <summary>
        /// The group key is the definition document key, with the model state appended when one is
        /// found. The same part used in two model states therefore gets two keys and is highlighted
        /// separately. An empty definition key gives an empty group key.
        /// </summary>
        private static string BuildOccurrenceGroupKey(ComponentOccurrence occurrence)
        {
            if (occurrence == null)
                return string.Empty;

            string definitionDocumentKey = DocumentThumbnailHelper.GetDocumentKey(occurrence.Definition.Document as Document);
            if (string.IsNullOrWhiteSpace(definitionDocumentKey))
                return string.Empty;

            string modelStateKey = BuildHoverModelStateKey(occurrence);
            return string.IsNullOrWhiteSpace(modelStateKey)
                ? definitionDocumentKey
                : $"{definitionDocumentKey}|ModelState={modelStateKey}";
        }

        /// <summary>
        /// Resolves the innermost occurrence of the entity and returns its trimmed model state
        /// name. Entities outside any occurrence give an empty string.
        /// </summary>
        private static string BuildHoverModelStateKey(object? highlightEntity)
        {
            var occurrence = ResolveLeafOccurrenceFromEntity(highlightEntity);
            if (occurrence == null)
                return string.Empty;

            string modelStateName = TryGetOccurrenceModelStateName(occurrence);
            return !string.IsNullOrWhiteSpace(modelStateName)
                ? modelStateName.Trim()
                : string.Empty;
        }

        /// <summary>
        /// Reads ActiveModelState late-bound from the occurrence. Failing that, it tries three
        /// property names on the referenced document descriptor in order and returns the first
        /// non-blank value. Missing properties read as empty instead of throwing.
        /// </summary>
        private static string TryGetOccurrenceModelStateName(ComponentOccurrence? occurrence)
        {
            if (occurrence == null)
                return string.Empty;

            string activeModelState = TryReadStringProperty(occurrence, "ActiveModelState");
            if (!string.IsNullOrWhiteSpace(activeModelState))
                return activeModelState;

            object? descriptor = TryReadProperty(occurrence, "ReferencedDocumentDescriptor");
            if (descriptor != null)
            {
                foreach (string propertyName in new[] { "ReferencedModelState", "ActiveModelState", "ModelStateName" })
                {
                    string value = TryReadStringProperty(descriptor, propertyName);
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }

            return string.Empty;
        }
    }
}
