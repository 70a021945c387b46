/*
 * Measures wall thickness under the cursor in a part or assembly and shows it in a floating
 * tooltip, with a red line drawn through the material and an orange normal marker. Starting the
 * tool opens an Inventor interaction session. Its throttled mouse-move handler casts a view ray to
 * find the front-most face, then casts a second ray from that point inward along the reversed
 * surface normal, within the face's own body; the distance to the nearest opposite hit is the
 * thickness. A left click freezes the result into a pinned tooltip and fixed graphics until the
 * next click resumes live hovering; right-click offers Done, and Done, termination or toggling the
 * button all run the same teardown. The hover face and point written on each move are what a click
 * measures, and every ray drawing goes through a cache of the last drawn endpoints so that
 * unchanged frames skip the erase and redraw.
 */
using Inventor;
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Point = Inventor.Point;
using View = Inventor.View;
using Color = System.Drawing.Color;

namespace PropertyTools.Commands
{
    internal sealed partial class ThicknessButton : HoverTooltipBase
    {
        /// <summary>
        /// Session objects created in StartThickness and set back to null in StopThickness;
        /// StopThickness only tears down when m_interactionEvents is non-null, so a second stop
        /// does nothing here.
        /// </summary>
        private InteractionEvents m_interactionEvents;
        private MouseEvents m_mouseEvents;
        private InteractionGraphics m_interactionGraphics;
        /// <summary>
        /// The delegate instances are kept so that the very same objects can be removed with -=
        /// when the session stops.
        /// </summary>
        private InteractionEventsSink_OnTerminateEventHandler m_terminateHandler;
        private MouseEventsSink_OnMouseClickEventHandler m_mouseClickHandler;
        private MouseEventsSink_OnMouseMoveEventHandler m_mouseMoveHandler;

        /// <summary>
        /// MinValue guarantees that the first move after StartThickness passes the throttle and
        /// raycasts at once.
        /// </summary>
        private DateTime m_lastRaycastTime = DateTime.MinValue;
        /// <summary>
        /// Caps hover raycasts to one per 90 ms, roughly eleven per second, however fast mouse-move
        /// events arrive.
        /// </summary>
        private static readonly TimeSpan s_raycastInterval = TimeSpan.FromMilliseconds(90);
        /// <summary>
        /// Only ever grows: DrawRayGraphic gives the node the current value and pre-increments it
        /// before each coordinate or color set, so every set gets a fresh id.
        /// </summary>
        private int m_graphicsId = 1;

        // Freeze state
        private bool m_isFrozen = false;
        /// <summary>
        /// Written by UpdateTooltip on each throttled move, even when null. A left click measures
        /// at this point rather than at the click position, and the pinned tooltip takes its
        /// document from this face.
        /// </summary>
        private Face m_currentHoverFace;
        private Point m_currentHoverFacePoint;
        /// <summary>
        /// Captured together on a successful left click and cleared together by
        /// ResumeThicknessAnalysis and StopThickness; a null m_frozenThickness means nothing is
        /// pinned.
        /// </summary>
        private Point m_frozenFacePoint;
        private Point m_frozenExitPoint;
        private Point m_frozenNormalOutPoint;
        private double? m_frozenThickness;

        // We snapshot what (if anything) is currently displayed on the interaction
        // graphics landing pad. Draw/clear operations run on every hover tick and on
        // mouse click; when the requested points already match the last committed
        // pair, Erase+Update is skipped entirely. Erase+Update on the active view
        // clobbers Inventor's own selection outlines (so the model stops highlighting
        // when Thickness is live), so any redundant call here is also a UI bug.
        private Point m_lastRayStartPoint;
        private Point m_lastRayEndPoint;
        private Point m_lastRayNormalOutPoint;

        // Settings
        private bool m_showRay = true;
        /// <summary>
        /// Length of the orange normal marker in centimetres; a value of zero or less suppresses
        /// the marker entirely in TryGetThickness.
        /// </summary>
        private double m_rayLengthCm = 3.0;
        /// <summary>
        /// 0.005 cm is 0.05 mm: any endpoint moving less than this counts as unchanged, so no
        /// redraw happens.
        /// </summary>
        private const double RayPointChangeToleranceCm = 0.005;
        /// <summary>
        /// These base-class hooks add nothing for this tool; the settings are still stored and
        /// applied by the base.
        /// </summary>
        protected override void OnUpdateTooltipPropertiesExtras(IReadOnlyList<(string Header, string Value)> properties) { }
        protected override void OnUpdateShowThumbnailExtras(bool showThumbnail) { }
        protected override void OnUpdateMassDisplayOptionsExtras(Configuration.MassDisplayUnitOption massUnit, Configuration.MassDisplayPrecisionOption massPrecision) { }

        // Thickness analysis is only offered for supported documents: the button is
        // disabled in other contexts and the tool is forced off if it happens to be
        // running when the user switches away.
        internal void UpdateAvailability(Document document)
        {
            // The tool is stopped before the button is disabled, so a running session never
            // outlives support for the document.
            bool supported = MassDisplayFormatter.IsSupportedMassDocument(document);
            if (!supported && m_isActive) StopThickness();

            // Enabled simply mirrors support, so the button comes back as soon as a supported
            // document is passed in.
            if (ButtonDefinition != null) ButtonDefinition.Enabled = supported;
        }

        /// <summary>
        /// Thumbnails start off and the tooltip opacity is set to 85 percent before the icons are
        /// drawn for the first time.
        /// </summary>
        public ThicknessButton(string clientId) : base(
            "Thickness",
            "PropertyTools:PropertyTools:ThicknessCmd",
            CommandTypesEnum.kShapeEditCmdType,
            clientId,
            "Activates live thickness analysis: point at any surface to read the wall thickness at that exact location. The value updates continuously as you move, with graphical feedback in the graphics window.",
            "Shows the wall thickness at the surface under the cursor.",
            ButtonDisplayEnum.kDisplayTextInLearningMode,
            "https://help.example/help#8-thickness")
        {
            m_showThumbnail = false;
            m_tooltipOpacityPercent = 85;
            RefreshAppearance();
        }

        internal void RefreshAppearance()
        {
            // The icon is tinted with the current ribbon colour, so calling this again re-themes
            // the button.
            Color iconColor = ThemeHelper.GetRibbonIconColor(CommandButton.InventorApplication);

            using Bitmap sourceIcon = ThemeImageHelper.LoadResourceBitmap("Thickness.png");
            // Returns without touching the existing icons when the resource or the button
            // definition is missing.
            if (sourceIcon is null || ButtonDefinition is null) return;

            using Bitmap standardIcon = ThemeImageHelper.CreateThemedBitmap(sourceIcon, 16, iconColor, false);
            using Bitmap largeIcon = ThemeImageHelper.CreateThemedBitmap(sourceIcon, 32, iconColor, false);

            // Both sizes, 16 and 32 pixels, come from the same source bitmap.
            ButtonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(standardIcon);
            ButtonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(largeIcon);
        }

        /// <summary>
        /// Acts as a toggle: executing while active stops the tool, otherwise it starts. The
        /// tooltip form is created only on the first execute and then reused across sessions.
        /// </summary>
        protected override void OnExecute(NameValueMap context)
        {
            if (m_toolTip is null)
            {
                m_toolTip = new ThemedTooltipForm(CommandButton.InventorApplication);
                m_toolTip.UpdateOpacity(m_tooltipOpacityPercent);
                m_toolTip.TooltipMouseUp += ToolTip_TooltipMouseUp;
            }
            
            if (m_isActive)
            {
                StopThickness();
                return;
            }
            StartThickness();
        }

        private void StartThickness()
        {
            // The counterpart of StopThickness: everything created and subscribed here is
            // detached and released there.
            m_interactionEvents = CommandButton.InventorApplication.CommandManager.CreateInteractionEvents();
            // Move events must be switched on explicitly, otherwise OnMouseMove is never raised.
            m_mouseEvents = m_interactionEvents.MouseEvents;
            m_mouseEvents.MouseMoveEnabled = true;
            m_interactionGraphics = m_interactionEvents.InteractionGraphics;

            m_terminateHandler = new InteractionEventsSink_OnTerminateEventHandler(OnTerminate);
            m_mouseMoveHandler = new MouseEventsSink_OnMouseMoveEventHandler(OnMouseMove);
            m_mouseClickHandler = new MouseEventsSink_OnMouseClickEventHandler(OnMouseClick);
            m_interactionEvents.OnTerminate += m_terminateHandler;
            m_mouseEvents.OnMouseMove += m_mouseMoveHandler;
            m_mouseEvents.OnMouseClick += m_mouseClickHandler;

            // The session starts before the flags are set; the flags then reset to a live,
            // unfrozen state with the throttle cleared.
            m_interactionEvents.Start();
            m_isActive = true;
            m_isFrozen = false;
            m_lastRaycastTime = DateTime.MinValue;
            ButtonDefinition.Pressed = true;
            CommandButton.InventorApplication.StatusBarText = "Flow Thickness Active.";
        }

        /// <summary>
        /// Takes the configuration's ThicknessShowRay / ThicknessRayLengthMm; the normal marker is
        /// drawn in centimetres, so 30 mm becomes 3.0 cm.
        /// </summary>
        internal void UpdateRaySettings(bool showRay, double rayLengthMm)
        {
            m_showRay = showRay;
            m_rayLengthCm = rayLengthMm / 10d;
        }

        private void StopThickness()
        {
            DisposeContextMenu();
            // Runs while m_interactionGraphics is still set, so the preview can actually be
            // erased. If nothing is drawn, the all-null cache matches and the call returns at
            // once.
            DrawRayGraphic(null, null, null);
            m_toolTip?.HideTooltip();
            m_lastTooltipText = null;

            // Everything inside depends on a live session; outside it only the menu and the
            // tooltip are dismissed.
            if (m_interactionEvents is not null)
            {
                try
                {
                    // The stored delegates are detached before Stop. Any failure is swallowed so
                    // that the fields below are still cleared when the COM session is already
                    // gone.
                    m_mouseEvents.OnMouseClick -= m_mouseClickHandler;
                    m_mouseEvents.OnMouseMove -= m_mouseMoveHandler;
                    m_interactionEvents.OnTerminate -= m_terminateHandler;

                    m_interactionEvents.Stop();
                }
                catch { }

                m_interactionEvents = null;
                m_mouseEvents = null;
                m_mouseClickHandler = null;
                m_mouseMoveHandler = null;
                m_terminateHandler = null;

                m_interactionGraphics = null;
                m_isActive = false;
                m_isFrozen = false;

                m_currentHoverFace = null;
                m_currentHoverFacePoint = null;
                m_frozenFacePoint = null;
                m_frozenExitPoint = null;
                m_frozenNormalOutPoint = null;
                m_frozenThickness = null;
                m_lastTooltipDocumentKey = null;
                // Resetting the cache keeps the next session's first draw from being skipped as
                // unchanged.
                UpdateRayGraphicCache(null, null, null);
                // The cached hover thumbnail is released and its key cleared, so the next session
                // reads a fresh thumbnail.
                m_currentThumbnail?.Dispose();
                m_currentThumbnail = null;
                m_currentThumbnailDocumentKey = null;

                ClearPinnedTooltips();

                try { ButtonDefinition.Pressed = false; } catch { }
            }
        }

        /// <summary>
        /// An externally ended session goes through the same teardown as Done and the toggle.
        /// </summary>
        private void OnTerminate()
        {
            StopThickness();
        }

        /// <summary>
        /// Right button opens the Done menu and left button toggles between pinned and live; other
        /// buttons are ignored.
        /// </summary>
        private void OnMouseClick(MouseButtonEnum Button, ShiftStateEnum ShiftKeys, Point ModelPosition, Point2d ViewPosition, View View)
        {
            if (Button == MouseButtonEnum.kRightMouseButton)
            {
                ShowContextMenu();
                return;
            }

            if (Button != MouseButtonEnum.kLeftMouseButton) return;

            try
            {
                if (m_isFrozen)
                {
                    // View may be null here, so the active view is used instead.
                    ResumeThicknessAnalysis(ModelPosition, ViewPosition, View ?? CommandButton.InventorApplication.ActiveView);
                }
                else if (m_currentHoverFace != null && m_currentHoverFacePoint != null)
                {
                    // Thickness is measured again at the last hovered face point, not at
                    // ModelPosition, so the pinned value matches what the throttled hover showed.
                    var (hit, facePoint, exitPoint, normalOutPoint) = TryGetThickness(m_currentHoverFace, m_currentHoverFacePoint);
                    if (hit.HasValue && facePoint is not null)
                    {
                        // The tool freezes only when an opposite wall was found; a click over a
                        // face with no exit hit leaves it live.
                        m_isFrozen = true;
                        m_frozenThickness = hit;
                        m_frozenFacePoint = facePoint;
                        m_frozenExitPoint = exitPoint;
                        m_frozenNormalOutPoint = normalOutPoint;

                        CommandButton.InventorApplication.StatusBarText = "Flow Thickness Pinned. Left-click to resume or press Esc to exit.";
                        if (m_showRay)
                        {
                            DrawRayGraphic(m_frozenFacePoint, m_frozenExitPoint, m_frozenNormalOutPoint);
                        }

                        // The pinned label is created before the floating tooltip is hidden and
                        // its text forgotten.
                        PinFrozenTooltip(View ?? CommandButton.InventorApplication.ActiveView);
                        m_toolTip?.HideTooltip();
                        m_lastTooltipText = null;
                    }
                }
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(ThicknessButton), "OnMouseClick failed.", ex);
            }
        }

        /// <summary>
        /// While frozen, no raycast runs; the handler only repositions the pinned labels, on every
        /// move and without throttling.
        /// </summary>
        private void OnMouseMove(MouseButtonEnum Button, ShiftStateEnum Shift, Point ModelPosition, Point2d ViewPosition, View View)
        {
            if (m_isFrozen)
            {
                UpdatePinnedTooltips(View ?? CommandButton.InventorApplication.ActiveView);
                return;
            }

            if (ViewPosition is not null && View is not null)
            {
                DateTime now = DateTime.UtcNow;
                // Example: moves at 0, 40 and 95 ms raycast at 0 and 95, because 40 ms is below
                // the 90 ms interval.
                if (now - m_lastRaycastTime >= s_raycastInterval)
                {
                    m_lastRaycastTime = now;
                    Point precisionPoint = null;
                    // Unprojects the 2D cursor position through the camera; if that fails, the
                    // event's own model position is used.
                    try { precisionPoint = View.Camera.ViewToModelSpace(ViewPosition); } catch { precisionPoint = ModelPosition; }
                    UpdateTooltip(precisionPoint, ViewPosition, View);
                    UpdatePinnedTooltips(View);
                }
            }
        }

        /// <summary>
        /// Resolves the front-most face, measures it, draws the ray and then shows or hides the
        /// floating tooltip; the face and point are stored first so clicks see the latest hover.
        /// </summary>
        private void UpdateTooltip(Point modelPosition, Point2d viewPosition, View view)
        {
            var (face, precisionPoint) = TryResolveHoverFace(view, modelPosition);
            m_currentHoverFace = face;
            m_currentHoverFacePoint = precisionPoint;
            
            // Nothing under the cursor clears the graphics and the tooltip, and the null hover
            // fields make a left click do nothing.
            if (face == null || precisionPoint == null)
            {
                DrawRayGraphic(null, null, null);
                m_toolTip?.HideTooltip();
                m_lastTooltipText = null;
                return;
            }

            var (hit, facePoint, exitPoint, normalOutPoint) = TryGetThickness(face, precisionPoint);
            
            // Falls back to the cursor's model point when TryGetThickness returned no face point.
            Point rayEnd = facePoint ?? modelPosition;
            if (m_showRay)
            {
                // The ray is drawn even without a thickness hit; the exit point is then null, so
                // only the orange normal appears.
                DrawRayGraphic(rayEnd, exitPoint, normalOutPoint);
            }

            // No opposite wall means no value, so the tooltip is hidden while the normal marker
            // may remain.
            if (!hit.HasValue)
            {
                m_toolTip?.HideTooltip();
                m_lastTooltipText = null;
                return;
            }

            try
            {
                var doc = GetDocumentFromFace(face);
                var docKey = DocumentThumbnailHelper.GetDocumentKey(doc);
                var thicknessStr = FormatThicknessValue(hit.Value, doc);
                var tooltipText = BuildTooltipText(doc, thicknessStr, false);
                var thumbnail = GetThumbnailForCurrentDocument(doc, docKey);

                m_lastTooltipText = tooltipText;
                m_lastTooltipDocumentKey = docKey;

                System.Drawing.Point pos = Cursor.Position;
                // Screen coordinates: the tooltip sits 20 pixels right of and below the cursor.
                m_toolTip?.ShowTooltip(tooltipText, pos.X + 20, pos.Y + 20, thumbnail);
            }
            catch (Exception ex)
            {
                // Rate-limited logging, because this path can fail on every throttled move.
                PropertyToolsLog.WriteRateLimited(nameof(ThicknessButton), "UpdateTooltip failed.", ex, nameof(ThicknessButton) + "|UpdateTooltip");
            }
        }

        /// <summary>
        /// Rebuilds the floating tooltip from the frozen value, adding the pinned note, with the
        /// document taken from the current hover face; it returns at once when nothing is frozen.
        /// </summary>
        private void UpdateFrozenTooltip()
        {
            if (!m_isFrozen || m_frozenThickness is null) return;

            try
            {
                var doc = GetDocumentFromFace(m_currentHoverFace);
                var docKey = DocumentThumbnailHelper.GetDocumentKey(doc);
                var thicknessStr = FormatThicknessValue(m_frozenThickness.Value, doc);
                var tooltipText = BuildTooltipText(doc, thicknessStr, true);
                var thumbnail = GetThumbnailForCurrentDocument(doc, docKey);

                m_lastTooltipText = tooltipText;
                m_lastTooltipDocumentKey = docKey;

                System.Drawing.Point pos = Cursor.Position;
                m_toolTip?.ShowTooltip(tooltipText, pos.X + 20, pos.Y + 20, thumbnail);
            }
            catch { }
        }

        /// <summary>
        /// Keeps one thumbnail at a time, keyed by document. With thumbnails off or no document it
        /// returns null without touching the cache.
        /// </summary>
        private Image GetThumbnailForCurrentDocument(Document doc, string docKey)
        {
            if (!m_showThumbnail || doc is null)
            {
                return null;
            }

            // The thumbnail is reloaded only when the document key changes, and the previous
            // bitmap is disposed first. Two null keys compare equal, so they reuse the cache.
            if (!string.Equals(m_currentThumbnailDocumentKey, docKey, StringComparison.Ordinal))
            {
                m_currentThumbnail?.Dispose();
                m_currentThumbnail = DocumentThumbnailHelper.ReadThumbnail(doc);
                m_currentThumbnailDocumentKey = docKey;
            }

            return m_currentThumbnail;
        }

        private void PinFrozenTooltip(View view)
        {
            if (m_frozenThickness is null || m_frozenFacePoint is null) return;

            try
            {
                var doc = GetDocumentFromFace(m_currentHoverFace);
                // With null text the key is the document key, or an empty string when that is
                // blank, so all such documents share one key.
                var tooltipKey = BuildPinnedTooltipKey(doc, null);
                // Any pin with the same key is removed first, so re-pinning the same document
                // replaces its label instead of stacking a second one.
                RemovePinnedTooltip(tooltipKey);

                var thicknessStr = FormatThicknessValue(m_frozenThickness.Value, doc);
                // frozen is false here, so the pinned label omits the "(Pinned - press Esc to
                // exit)" line.
                var tooltipText = BuildTooltipText(doc, thicknessStr, false);

                // Read directly rather than taken from the hover cache, which StopThickness and
                // document changes dispose.
                Bitmap thumbnail = m_showThumbnail ? DocumentThumbnailHelper.ReadThumbnail(doc) : null;

                var pinned = new HoverPinnedTooltip(
                    CommandButton.InventorApplication,
                    m_frozenFacePoint.Copy(),
                    tooltipText,
                    thumbnail,
                    m_tooltipOpacityPercent,
                    tooltipKey);
                pinned.Clicked += PinnedTooltip_Clicked;
                pinned.TooltipMouseUp += PinnedTooltip_TooltipMouseUp;
                m_pinnedTooltips.Add(pinned);

                // Placed at once in the given view; later moves reposition it through
                // UpdatePinnedTooltips.
                pinned.UpdatePosition(view);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(ThicknessButton), "PinFrozenTooltip failed.", ex);
            }
        }

        private static string BuildPinnedTooltipKey(Document document, string tooltipText)
        {
            var docKey = DocumentThumbnailHelper.GetDocumentKey(document);
            return string.IsNullOrWhiteSpace(docKey) ? tooltipText ?? string.Empty : docKey;
        }

        /// <summary>
        /// Clears every frozen value, the pins and the graphics, then measures again at the cursor
        /// when a view and a model position are supplied.
        /// </summary>
        private void ResumeThicknessAnalysis(Point modelPosition, Point2d viewPosition, View view)
        {
            m_isFrozen = false;
            m_frozenFacePoint = null;
            m_frozenExitPoint = null;
            m_frozenNormalOutPoint = null;
            m_frozenThickness = null;
            
            ClearPinnedTooltips();
            DrawRayGraphic(null, null, null);
            m_toolTip?.HideTooltip();
            m_lastTooltipText = null;
            UpdateRayGraphicCache(null, null, null);
            CommandButton.InventorApplication.StatusBarText = "Flow Thickness Active.";

            // Re-evaluate thickness at current mouse position after resuming.
            if (view == null || modelPosition == null) return;

            // Prefers the camera unprojection of the view position and keeps the event's model
            // position if that fails or no view position exists.
            Point resumedPos = modelPosition;
            if (viewPosition is not null)
            {
                try { resumedPos = view.Camera.ViewToModelSpace(viewPosition); } catch { resumedPos = modelPosition; }
            }

            // Calling UpdateTooltip directly bypasses the throttle, so a value reappears
            // immediately after the click.
            UpdateTooltip(resumedPos, viewPosition, view);
        }

        /// <summary>
        /// Null positions make the resume only clear state; the next mouse move measures again.
        /// </summary>
        protected override void OnPinnedTooltipClicked(object sender, EventArgs e)
        {
            ResumeThicknessAnalysis(null, null, CommandButton.InventorApplication.ActiveView);
        }

        /// <summary>
        /// Any earlier menu is disposed first, so only one menu exists; its single Done item runs
        /// the full teardown.
        /// </summary>
        protected override void ShowContextMenu()
        {
            DisposeContextMenu();
            m_contextMenu = new ContextMenuStrip();
            m_contextMenu.Closed += ContextMenu_Closed;

            m_contextMenu.Items.Add("Done", null, (_, _) =>
            {
                StopThickness();
            });

            m_contextMenu.Show(Cursor.Position);
        }

        /// <summary>
        /// Example: thickness text "X" with a Description and no Part Number yields "Thickness:
        /// X\nDescription: ...", and the pinned note is appended last when frozen.
        /// </summary>
        private string BuildTooltipText(Document doc, string thicknessStr, bool frozen)
        {
            string text = $"Thickness: {thicknessStr}";

            if (doc != null)
            {
                if (m_tooltipProperties != null)
                {
                    // Configured properties appear in list order, each only when its value is
                    // non-empty.
                    foreach (var (propName, label) in m_tooltipProperties)
                    {
                        string val = ReadPropertyValue(doc, propName);
                        if (!string.IsNullOrEmpty(val))
                            text += $"\n{label}: {val}";
                    }
                }
                else
                {
                    string description = "";
                    string partNumber = "";
                    try
                    {
                        // Part Number is read before Description, so a failure on Description
                        // still keeps the part number. Either failure is logged and the missing
                        // lines are omitted.
                        var designProps = doc.PropertySets["Design Tracking Properties"];
                        partNumber = $"{designProps["Part Number"].Value}";
                        description = $"{designProps["Description"].Value}";
                    }
                    catch (Exception ex)
                    {
                        PropertyToolsLog.WriteRateLimited(nameof(ThicknessButton), "BuildTooltipText failed to read Design Tracking Properties.", ex, nameof(ThicknessButton) + "|BuildTooltipText|DesignTracking");
                    }

                    // The display order is Description then Part Number, the reverse of the read
                    // order.
                    if (!string.IsNullOrWhiteSpace(description))
                        text += $"\nDescription: {description}";
                    if (!string.IsNullOrWhiteSpace(partNumber))
                        text += $"\nPart Number: {partNumber}";
                }
            }

            if (frozen) text += "\n(Pinned - press Esc to exit)";
            return text;
        }

        private (Face face, Point precisionPoint) TryResolveHoverFace(View view, Point modelPos)
        {
            if (modelPos is null || view is null) return (null, null);
            try
            {
                dynamic activeDoc = CommandButton.InventorApplication.ActiveDocument;
                var asm = activeDoc as AssemblyDocument;
                var part = activeDoc as PartDocument;
                // Only parts and assemblies are raycast; any other document yields no face.
                if (asm == null && part == null) return (null, null);

                Camera cam = view.Camera;
                Point rayOrigin;
                UnitVector rayDir;

                if (cam.Perspective)
                {
                    // In perspective the ray starts at the eye and passes through the cursor's
                    // model point.
                    rayOrigin = cam.Eye;
                    rayDir = cam.Eye.VectorTo(modelPos).AsUnitVector();
                }
                else
                {
                    // In an orthographic view the rays are parallel to the view direction. The
                    // origin is pulled back 10000 cm toward the viewer so it starts in front of
                    // the geometry: a cursor point at z = 0 looking along -z starts the ray at z =
                    // +10000.
                    rayDir = cam.Eye.VectorTo(cam.Target).AsUnitVector();
                    rayOrigin = modelPos.Copy();
                    var t = rayDir.AsVector();
                    t.ScaleBy(-10000);
                    rayOrigin.TranslateBy(t);
                }

                ObjectsEnumerator faces = null;
                ObjectsEnumerator points = null;
                if (asm != null)
                    asm.ComponentDefinition.FindUsingRay(rayOrigin, rayDir, 0.001, out faces, out points, false);
                else if (part != null)
                    part.ComponentDefinition.FindUsingRay(rayOrigin, rayDir, 0.001, out faces, out points, false);

                if (faces is null || points is null || faces.Count == 0 || points.Count == 0) return (null, null);

                double minDist = double.MaxValue;
                Face bestFace = null;
                Point bestPoint = null;

                // Taking the smaller count keeps the index valid for both lists if their lengths
                // differ.
                for (int i = 1; i <= Math.Min(faces.Count, points.Count); i++)
                {
                    Face resolved = TryResolveFace(faces[i]);
                    if (resolved is null) continue;
                    if (points[i] is not Point ip) continue;

                    // The hit nearest the ray origin is chosen, which gives the
                    // front-most visible face rather than one hidden behind it.
                    double d = ip.DistanceTo(rayOrigin);
                    if (d < minDist) { minDist = d; bestFace = resolved; bestPoint = ip; }
                }

                return (bestFace, bestPoint);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.WriteRateLimited(nameof(ThicknessButton), "TryResolveHoverFace failed.", ex, nameof(ThicknessButton) + "|TryResolveHoverFace");
                return (null, null);
            }
        }

        private static Face TryResolveFace(object entity)
        {
            // An assembly hit is a face proxy, which is itself a Face and is kept, so it is evaluated
            // in the assembly's coordinates. Only a hit that is not a Face is resolved through its
            // NativeObject, and anything else resolves to null.
            if (entity is Face face) return face;
            try
            {
                // Late binding: an entity without a NativeObject property throws, which is logged,
                // and the result is null.
                dynamic dyn = entity;
                return dyn?.NativeObject as Face;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.WriteRateLimited(nameof(ThicknessButton), "TryResolveFace failed.", ex, nameof(ThicknessButton) + "|TryResolveFace");
                return null;
            }
        }

        private string ReadPropertyValue(Document doc, string propertyName)
        {
            if (doc == null || string.IsNullOrWhiteSpace(propertyName)) return null;
            // The catalogue's physical-mass entry always yields null here, so it never appears in
            // the thickness tooltip.
            if (SpecialPropertyCatalog.TryGet(propertyName, out var def) &&
                string.Equals(def.Name, "¤ Physical Mass", StringComparison.OrdinalIgnoreCase))
                return null;
            try
            {
                // Searches every property set in enumeration order, and the first case-insensitive
                // name match wins.
                foreach (PropertySet ps in doc.PropertySets)
                    foreach (Inventor.Property prop in ps)
                        if (string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                            return $"{(prop.Value is bool b ? b.ToString() : prop.Value?.ToString() ?? "")}";
            }
            catch (Exception ex)
            {
                PropertyToolsLog.WriteRateLimited(nameof(ThicknessButton), $"ReadPropertyValue failed for '{propertyName}'.", ex, nameof(ThicknessButton) + $"|ReadPropertyValue|{propertyName}");
            }
            return null;
        }

        private Document GetDocumentFromFace(Face face)
        {
            if (face is null) return null;
            try
            {
                dynamic source = face;
                // A proxy resolves to its native face, so the document is the one that defines the
                // face; for a plain face the property fails and the face itself is used.
                try { source = source.NativeObject; } catch { }
                // The face's parent body leads through its component definition to the owning
                // document.
                return source.Parent.ComponentDefinition.Document;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.WriteRateLimited(nameof(ThicknessButton), "GetDocumentFromFace failed.", ex, nameof(ThicknessButton) + "|GetDocumentFromFace");
                return null;
            }
        }

        private string FormatThicknessValue(double thicknessCm, Document faceDocument)
        {
            // The active document's units take precedence, so in an assembly the assembly's length
            // units apply, not the part's.
            Document activeDocument = CommandButton.InventorApplication?.ActiveDocument ?? faceDocument;
            UnitsOfMeasure units = activeDocument?.UnitsOfMeasure ?? faceDocument?.UnitsOfMeasure;
            if (units is null)
            {
                // Internal values are centimetres; for example 0.12345 is shown as "0.123 cm".
                return $"{thicknessCm:0.###} cm";
            }

            try
            {
                // Converts the internal centimetre value to the document's length unit. Only COM
                // and InvalidOperation failures fall through to the next attempt; anything else
                // reaches the caller's catch.
                return units.GetStringFromValue(thicknessCm, units.LengthUnits);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                PropertyToolsLog.Write(nameof(ThicknessButton), "FormatThicknessValue using document length units failed.", ex);
            }
            catch (InvalidOperationException ex)
            {
                PropertyToolsLog.Write(nameof(ThicknessButton), "FormatThicknessValue using document length units failed.", ex);
            }

            try
            {
                // The second attempt uses the default display length units before falling back to
                // plain centimetres.
                return units.GetStringFromValue(thicknessCm, UnitsTypeEnum.kDefaultDisplayLengthUnits);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                PropertyToolsLog.Write(nameof(ThicknessButton), "FormatThicknessValue fallback formatting failed.", ex);
            }
            catch (InvalidOperationException ex)
            {
                PropertyToolsLog.Write(nameof(ThicknessButton), "FormatThicknessValue fallback formatting failed.", ex);
            }

            return $"{thicknessCm:0.###} cm";
        }

        private void DrawRayGraphic(Point startPt, Point endPt, Point normalOutPt)
        {
            // Without a live session there is nothing to draw into, and the cache stays untouched.
            if (m_interactionGraphics is null) return;

            // Fast path: hover redraws on nearly every mouse move, but the endpoints
            // only change when we pick a different face or exit point. Skipping the
            // Erase+Update dance on an unchanged pair keeps the Inventor graphics
            // pipeline out of the hot path and prevents Inventor's own selection
            // outlines from being clobbered mid-frame.
            if (AreRayPointsUnchanged(startPt, endPt, normalOutPt))
            {
                return;
            }

            try
            {
                // Everything drawn before is deleted, walking from Count down to 1 because these
                // 1-based collections renumber as items are removed.
                ClientGraphics preview = m_interactionGraphics.PreviewClientGraphics;
                GraphicsDataSets sets = m_interactionGraphics.GraphicsDataSets;
                
                // Clear all node graphics
                for (int i = preview.Count; i > 0; i--)
                {
                    try { preview[i].Delete(); } catch { }
                }
                
                // Clear all coordinate sets to prevent memory leaks
                for (int i = sets.Count; i > 0; i--)
                {
                    try { sets[i].Delete(); } catch { }
                }

                // A null start means clear only: the cache is set to all null so later null
                // requests return early.
                if (startPt is null)
                {
                    UpdateRayGraphicCache(null, null, null);
                    CommandButton.InventorApplication.ActiveView.Update();
                    return;
                }

                Point drawStartPt = startPt;

                // Id trace starting at 1: node 1, ray coordinates 2, colours 3, normal coordinates
                // 4, colours 5; the next draw uses node 5, then 6 to 9.
                GraphicsNode node = preview.AddNode(m_graphicsId);

                // Draw thickness ray (red).
                if (endPt is not null)
                {
                    m_graphicsId++;
                    GraphicsCoordinateSet coords = sets.CreateCoordinateSet(m_graphicsId);
                    // Both lines share the same start point, the measured face point.
                    coords.Add(1, drawStartPt);
                    coords.Add(2, endPt);

                    LineGraphics line = node.AddLineGraphics();
                    line.CoordinateSet = coords;

                    m_graphicsId++;
                    GraphicsColorSet colors = sets.CreateColorSet(m_graphicsId);
                    colors.Add(1, 255, 0, 0);
                    line.ColorSet = colors;
                    
                    // BurnThrough and depth priority keep the line visible where it runs inside
                    // the solid. These properties are set through try blocks, so a failure leaves
                    // the line drawn with its defaults.
                    try { line.BurnThrough = true; } catch { }
                    try { line.ColorBinding = ColorBindingEnum.kOverallColor; } catch { }
                    try { line.DepthPriority = 1; } catch { }
                    dynamic thickRay = line;
                    // Weight and scale are 10 for the thickness ray against 1 for the normal,
                    // making the measurement line stand out.
                    try { thickRay.LineWeight = 10; } catch { }
                    try { thickRay.LineScale = 10.0; } catch { }
                }

                // Draw normal ray (orange)
                if (normalOutPt is not null)
                {
                    m_graphicsId++;
                    GraphicsCoordinateSet normCoords = sets.CreateCoordinateSet(m_graphicsId);
                    normCoords.Add(1, drawStartPt);
                    normCoords.Add(2, normalOutPt);

                    LineGraphics normLine = node.AddLineGraphics();
                    normLine.CoordinateSet = normCoords;

                    m_graphicsId++;
                    GraphicsColorSet normColors = sets.CreateColorSet(m_graphicsId);
                    normColors.Add(1, 255, 128, 0); // Orange
                    normLine.ColorSet = normColors;
                    
                    try { normLine.BurnThrough = true; } catch { }
                    try { normLine.ColorBinding = ColorBindingEnum.kOverallColor; } catch { }
                    try { normLine.DepthPriority = 1; } catch { }
                    dynamic normRay = normLine;
                    try { normRay.LineWeight = 1; } catch { }
                    try { normRay.LineScale = 1.0; } catch { }
                }

                // The cache is updated only after a successful draw, then the view is refreshed to
                // show the new node.
                UpdateRayGraphicCache(startPt, endPt, normalOutPt);
                CommandButton.InventorApplication.ActiveView.Update();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(ThicknessButton), "DrawRayGraphic failed.", ex);
            }
        }

        /// <summary>
        /// All three endpoints must match within 0.005 cm, and a null only matches a null.
        /// </summary>
        private bool AreRayPointsUnchanged(Point startPt, Point endPt, Point normalOutPt)
        {
            return ArePointsEquivalent(m_lastRayStartPoint, startPt)
                && ArePointsEquivalent(m_lastRayEndPoint, endPt)
                && ArePointsEquivalent(m_lastRayNormalOutPoint, normalOutPt);
        }

        private void UpdateRayGraphicCache(Point startPt, Point endPt, Point normalOutPt)
        {
            // The cache holds its own copies, independent of the points passed in.
            m_lastRayStartPoint = CopyPointOrNull(startPt);
            m_lastRayEndPoint = CopyPointOrNull(endPt);
            m_lastRayNormalOutPoint = CopyPointOrNull(normalOutPt);
        }

        private static Point CopyPointOrNull(Point point)
        {
            return point?.Copy();
        }

        private static bool ArePointsEquivalent(Point left, Point right)
        {
            // Two nulls are equal, while exactly one null counts as changed.
            if (left is null || right is null) return left is null && right is null;
            try
            {
                // Example: an endpoint moved 0.003 cm counts as unchanged, while one moved 0.01 cm
                // triggers a redraw.
                return left.DistanceTo(right) <= RayPointChangeToleranceCm;
            }
            catch
            {
                // A failed distance check counts as changed, so the graphics are redrawn.
                return false;
            }
        }

        /// <summary>
        /// Returns the thickness in centimetres plus the face point, the exit point and the normal
        /// marker end. All four are null when the inputs or the document are unsupported or an
        /// exception occurs.
        /// </summary>
        private (double? thickness, Point facePoint, Point exitPoint, Point normalOutPoint) TryGetThickness(Face hoverFace, Point facePoint)
        {
            if (hoverFace is null || facePoint is null) return (null, null, null, null);
            try
            {
                dynamic activeDoc = CommandButton.InventorApplication.ActiveDocument;
                var asm = activeDoc as AssemblyDocument;
                var part = activeDoc as PartDocument;
                if (asm is null && part is null) return (null, null, null, null);

                // Only the face's own body is searched, so other bodies and components never count
                // as the opposite wall.
                SurfaceBody parentBody = hoverFace.Parent;

                // Despite the name, this holds the model-space coordinates of the hovered point.
                double[] paramPt = new double[] { facePoint.X, facePoint.Y, facePoint.Z };
                double[] normalArr = new double[3];

                try
                {
                    // Fast O(1) evaluation if the Point is laying perfectly on the face
                    hoverFace.Evaluator.GetNormalAtPoint(ref paramPt, ref normalArr);
                }
                catch
                {
                    // Robust fallback if the Point has even a microscopic discrepancy (e.g., 1e-12) off the surface
                    double[] uv = new double[0];
                    double[] unormparam = new double[0];
                    double[] vnormparam = new double[2];
                    SolutionNatureEnum[] nat = new SolutionNatureEnum[0];
                    hoverFace.Evaluator.GetParamAtPoint(ref paramPt, ref uv, ref unormparam, ref vnormparam, ref nat);
                    hoverFace.Evaluator.GetNormal(ref vnormparam, ref normalArr);
                }

                Point normalDebugEnd = null;
                // The marker runs from the face point along the evaluated normal for
                // m_rayLengthCm; with 3.0 cm it ends 3 cm off the surface.
                if (m_rayLengthCm > 0)
                {
                    Vector nOut = CommandButton.InventorApplication.TransientGeometry.CreateVector(normalArr[0], normalArr[1], normalArr[2]);
                    normalDebugEnd = facePoint.Copy();
                    nOut.ScaleBy(m_rayLengthCm);
                    normalDebugEnd.TranslateBy(nOut);
                }

                // The normal is treated as pointing out of the material, where the orange marker
                // goes, so its negation aims the ray into the wall.
                Vector nRay = CommandButton.InventorApplication.TransientGeometry.CreateVector(-normalArr[0], -normalArr[1], -normalArr[2]);
                UnitVector rayDir = nRay.AsUnitVector();

                Point rayOrigin = facePoint.Copy();
                // The origin is nudged 0.01 times the normal inward, which is 0.1 mm for a unit
                // normal, so the ray starts inside the material.
                var micro = nRay.Copy(); micro.ScaleBy(0.01);
                rayOrigin.TranslateBy(micro);

                ObjectsEnumerator faces = null;
                ObjectsEnumerator points = null;
                if (parentBody is not null)
                    parentBody.FindUsingRay(rayOrigin, rayDir, 0.001, out faces, out points, false);

                if (faces is not null && points is not null && faces.Count > 0)
                {
                    double minD = double.MaxValue;
                    Point bestHit = null;

                    for (int i = 1; i <= points.Count; i++)
                    {
                        if (points[i] is not Point hit) continue;
                        double d = hit.DistanceTo(facePoint);
                        // Hits within 0.0001 cm of the face point are skipped so the starting face
                        // itself is not taken as the opposite wall. Example: on a 0.5 cm plate the
                        // back face is hit 0.5 cm from the face point, giving 0.5.
                        if (d > 0.0001 && d < minD) { minD = d; bestHit = hit; }
                    }

                    if (minD < double.MaxValue && bestHit is not null)
                        return (minD, facePoint, bestHit, normalDebugEnd);
                }

                // With no opposite wall, the face point and marker are still returned so the
                // normal can be drawn without a value.
                return (null, facePoint, null, normalDebugEnd);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.WriteRateLimited(nameof(ThicknessButton), "TryGetThickness failed.", ex, nameof(ThicknessButton) + "|TryGetThickness");
            }

            return (null, null, null, null);
        }
    }
}
