/*
 * Keeps a tooltip pinned to a fixed 3D model point. The constructor builds a ThemedTooltipForm and
 * relays its click and mouse-up events as this object's own events. UpdatePosition projects the
 * model point into a given view and shows the form beside it. Dispose detaches from the form,
 * hides and disposes it, and disposes the thumbnail, so the instance owns the bitmap passed in.
 */
using System;
using Inventor;
using PropertyTools.Utilities;
using Application = Inventor.Application;
using Point = Inventor.Point;
using View = Inventor.View;

namespace PropertyTools.Commands
{
    internal sealed class HoverPinnedTooltip : IDisposable
    {
        private readonly ThemedTooltipForm m_tooltipForm;
        private readonly Application m_inventorApplication;
        /// <summary>
        /// Owned by this instance and disposed in Dispose, so callers must not dispose or reuse the
        /// bitmap they passed in.
        /// </summary>
        private readonly System.Drawing.Bitmap m_thumbnail;

        internal HoverPinnedTooltip(
            Application inventorApplication,
            Point modelPoint,
            string text,
            System.Drawing.Bitmap thumbnail,
            int opacityPercent,
            string uniqueKey)
        {
            m_tooltipForm = new ThemedTooltipForm(inventorApplication);
            m_inventorApplication = inventorApplication;
            m_tooltipForm.UpdateOpacity(opacityPercent);
            m_tooltipForm.TooltipClicked += TooltipForm_TooltipClicked;
            m_tooltipForm.TooltipMouseUp += TooltipForm_TooltipMouseUp;
            ModelPoint = modelPoint;
            // A null text becomes empty, and UpdatePosition then never shows the form.
            Text = text ?? string.Empty;
            // A null key becomes empty, and RemovePinnedTooltip ignores blank keys, so such a
            // tooltip can only be removed by clearing them all.
            UniqueKey = uniqueKey ?? string.Empty;
            m_thumbnail = thumbnail;
        }

        internal event EventHandler Clicked;
        internal event System.Windows.Forms.MouseEventHandler TooltipMouseUp;

        internal Point ModelPoint { get; }
        internal string Text { get; }
        internal string UniqueKey { get; }

        internal void UpdateOpacity(int opacityPercent)
        {
            m_tooltipForm.UpdateOpacity(opacityPercent);
        }

        internal void UpdatePosition(View view)
        {
            if (view == null || ModelPoint == null || string.IsNullOrWhiteSpace(Text))
            {
                return;
            }

            // Any failure in projection, DPI lookup or display is swallowed, and the form stays
            // where it was last shown.
            try
            {
                // ModelToViewSpace gives coordinates relative to the view, so the frame's Left and
                // Top are added to reach physical screen pixels, plus 16 to sit beside the point.
                // For example, Left 100 and a projected X of 250.4 give 100 + 250 + 16 = 366.
                Point2d modelPoint2d = view.Camera.ModelToViewSpace(ModelPoint);
                var viewFrame = view.ViewFrame;

                int physicalScreenX = viewFrame.Left + (int)Math.Round(modelPoint2d.X) + 16;
                int physicalScreenY = viewFrame.Top + (int)Math.Round(modelPoint2d.Y) + 16;
                int dpi = DpiHelper.GetDpiForInventorWindow(m_inventorApplication);

                // The form is placed in logical units, so the physical point is converted at the
                // Inventor window's DPI.
                var logicalPoint = DpiHelper.PhysicalToLogical(new System.Drawing.Point(physicalScreenX, physicalScreenY), dpi);
                m_tooltipForm.ShowTooltip(Text, logicalPoint.X, logicalPoint.Y, m_thumbnail);
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            // Handlers are detached before the form is disposed, so no click can reach subscribers
            // afterwards.
            m_tooltipForm.TooltipClicked -= TooltipForm_TooltipClicked;
            m_tooltipForm.TooltipMouseUp -= TooltipForm_TooltipMouseUp;
            m_tooltipForm.HideTooltip();
            m_tooltipForm.Dispose();
            m_thumbnail?.Dispose();
        }

        private void TooltipForm_TooltipClicked(object sender, EventArgs e)
        {
            // Re-raised with this instance as sender, so subscribers receive the pinned tooltip
            // rather than the form.
            Clicked?.Invoke(this, EventArgs.Empty);
        }

        private void TooltipForm_TooltipMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            TooltipMouseUp?.Invoke(this, e);
        }
    }
}
