/*
 * Custom-painted combo box pieces for the property panel. A combo box subclass draws its own
 * drop-down button and a one-pixel border straight onto its window handle. A NativeWindow subclass
 * of its edit child rewrites selection requests while the owner asks for suppression. Both paint
 * methods open a new Graphics from the handle on every call, so they draw over whatever is already
 * in the window; if either fails, the error is logged and not rethrown. The file also declares a
 * probe delegate, a label alignment enum and a plain layout-state class.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Data.Common;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Microsoft.Win32;

namespace PropertyTools.UI
{
    sealed partial class PropertyPanelControl : System.Windows.Forms.UserControl
    {
        sealed partial class ApplyShortcutComboBox : System.Windows.Forms.ComboBox
        {
            /// <summary>
            /// A HashSet, so adding an id twice keeps a single entry; the get-only property always
            /// returns the same instance, which callers change in place.
            /// </summary>
            public HashSet<int> ExpandedCategoryIds { get; } = new HashSet<int>();
            /// <summary>
            /// Used in place of BackColor for the arrow button's fill while NotInList is true; it
            /// defaults to the system window color.
            /// </summary>
            public System.Drawing.Color NormalBackColor { get; set; } = System.Drawing.SystemColors.Window;
            System.IntPtr m_editBgBrush = IntPtr.Zero;
            Color m_editBgBrushColor = Color.Empty;

            /// <summary>
            /// Wraps the edit child's native window so that EM_SETSEL messages pass the owner's
            /// check before the default handler sees them.
            /// </summary>
            sealed class EditChildSubclass : NativeWindow
            {
                const int EM_SETSEL = 0x00B1;
                readonly ApplyShortcutComboBox m_owner;

                internal EditChildSubclass(ApplyShortcutComboBox owner)
                {
                    m_owner = owner;
                }

                protected override void WndProc(ref System.Windows.Forms.Message m)
                {
                    // While suppression is on, the requested range is swapped for a message with
                    // zero wParam and lParam, a 0-to-0 selection that leaves no text highlighted;
                    // the original message is never forwarded.
                    if (m.Msg == EM_SETSEL && m_owner.ShouldSuppressEditChildSelection)
                    {
                        var clear = System.Windows.Forms.Message.Create(Handle, EM_SETSEL, System.IntPtr.Zero, System.IntPtr.Zero);
                        base.WndProc(ref clear);
                        return;
                    }
                    base.WndProc(ref m);
                }
            }

            void PaintCustomArrow()
            {
                const int BorderThickness = 2;
                // The button is one scroll bar wide and fills the full height at the right edge;
                // for example, a width of 17 in a 120×21 client area covers x 103 to 119.
                int buttonWidth = System.Windows.Forms.SystemInformation.VerticalScrollBarWidth;
                var buttonRect = new System.Drawing.Rectangle(
                    ClientRectangle.Right - buttonWidth,
                    ClientRectangle.Top,
                    buttonWidth,
                    ClientRectangle.Height);
                try
                {
                    using (var g = System.Drawing.Graphics.FromHwnd(Handle))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        System.Drawing.Color backgroundColor = NotInList ? NormalBackColor : BackColor;
                        using (var buttonBrush = new System.Drawing.SolidBrush(backgroundColor))
                            g.FillRectangle(buttonBrush, buttonRect);

                        // GetBrightness returns a value from 0 to 1. At 0.5 or above the
                        // background counts as light, which picks a 0.18 separator blend and a
                        // dark gray chevron; otherwise it uses a 0.10 blend and ForeColor.
                        bool lightBackground = backgroundColor.GetBrightness() >= 0.5f;
                        using (var separatorPen = new System.Drawing.Pen(
                            lightBackground
                                ? PropertyPanelControl.BlendColor(backgroundColor, ForeColor, 0.18f)
                                : PropertyPanelControl.BlendColor(backgroundColor, ForeColor, 0.10f), 1f))
                        {
                            // Vertical separator on the button's left edge, inset by
                            // BorderThickness at the top and bottom.
                            g.DrawLine(
                                separatorPen,
                                buttonRect.Left,
                                buttonRect.Top + BorderThickness,
                                buttonRect.Left,
                                buttonRect.Bottom - BorderThickness);
                        }

                        float centerX = buttonRect.Left + (buttonRect.Width / 2f);
                        float centerY = buttonRect.Top + (buttonRect.Height / 2f);
                        using (var chevronPen = new System.Drawing.Pen(
                            lightBackground
                                ? System.Drawing.Color.FromArgb(55, 55, 55)
                                : ForeColor,
                            1.5f)
                        {
                            StartCap = System.Drawing.Drawing2D.LineCap.Round,
                            EndCap = System.Drawing.Drawing2D.LineCap.Round,
                            LineJoin = System.Drawing.Drawing2D.LineJoin.Round
                        })
                        {
                            // Three points form a downward chevron, 7 wide and 4.5 tall, centered
                            // on the button; a 17×21 button at x 103 gives a center of (111.5,
                            // 10.5) and points (108, 8.25), (111.5, 12.75), (115, 8.25).
                            g.DrawLines(
                                chevronPen,
                                new[]
                                {
                                    new System.Drawing.PointF(centerX - 3.5f, centerY - 2.25f),
                                    new System.Drawing.PointF(centerX, centerY + 2.25f),
                                    new System.Drawing.PointF(centerX + 3.5f, centerY - 2.25f)
                                });
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    DebugLog("ComboBox.PaintCustomArrow failed: " + ex.Message);
                }
            }

            void PaintCustomBorder()
            {
                var rect = ClientRectangle;
                // With one pixel or less in either dimension there is no room for four edges, so
                // nothing is drawn.
                if (rect.Width <= 1 || rect.Height <= 1)
                    return;

                // Light backgrounds get a fixed mid-gray border; on dark backgrounds the border is
                // BackColor itself.
                System.Drawing.Color border = BackColor.GetBrightness() >= 0.5f
                    ? System.Drawing.Color.FromArgb(118, 118, 118)
                    : BackColor;
                try
                {
                    using (var g = System.Drawing.Graphics.FromHwnd(Handle))
                    using (var brush = new System.Drawing.SolidBrush(border))
                    {
                        // Four one-pixel strips in client coordinates: top, bottom, left, then
                        // right.
                        g.FillRectangle(brush, 0, 0, rect.Width, 1);
                        g.FillRectangle(brush, 0, rect.Height - 1, rect.Width, 1);
                        g.FillRectangle(brush, 0, 0, 1, rect.Height);
                        g.FillRectangle(brush, rect.Width - 1, 0, 1, rect.Height);
                    }
                }
                catch (System.Exception ex)
                {
                    DebugLog("ComboBox.PaintCustomBorder failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Callback shape that hands back two entry lists, standard and custom, through out
        /// parameters.
        /// </summary>
        internal delegate void ExpressionPickerSourceProbeDelegate(
            out IReadOnlyList<ExpressionPickerDialog.PropertyEntry> standardEntries,
            out IReadOnlyList<ExpressionPickerDialog.PropertyEntry> customEntries);

        /// <summary>
        /// Default is zero, so an unassigned field of this enum reads as Default.
        /// </summary>
        enum PropertyLabelAlignmentMode
        {
            Default = 0,
            TextEditor = 1,
            ComboEditor = 2
        }
    }

    /// <summary>
    /// Settable bag of panel layout values. PreviewSize is nullable, so a missing size can be told
    /// apart from any real one. HideScrollbar is the only property that starts true.
    /// </summary>
    sealed class PropertyPanelLayoutState
    {
        public int LabelColumnWidth { get; set; }
        public bool ShowDocumentCategory { get; set; }
        public bool ApplyPropertiesAutomatically { get; set; }
        public bool ShowPreview { get; set; }
        public int? PreviewSize { get; set; }
        public bool UserClosed { get; set; }
        public bool Visible { get; set; }
        public bool HideScrollbar { get; set; } = true;
    }
}
