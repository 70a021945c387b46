/*
 * Shared base for hover-tooltip commands. It holds the live tooltip form, a cached thumbnail, the
 * last tooltip text, the display options and the list of pinned tooltips. Each Update method
 * stores its option, sets m_lastTooltipText to null where content changes, and then calls a
 * virtual hook that subclasses may override. Pinned tooltips are detached from
 * PinnedTooltip_Clicked and PinnedTooltip_TooltipMouseUp before they are disposed. A right-click
 * on the live tooltip or on a pinned one calls the subclass's ShowContextMenu.
 */
using System;
using System.Collections.Generic;
using Inventor;
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using View = Inventor.View;

namespace PropertyTools.Commands
{
    internal abstract class HoverTooltipBase : CommandButton
    {
        /// <summary>
        /// Set to null when the menu closes or is disposed, so null means no menu is open.
        /// </summary>
        protected System.Windows.Forms.ContextMenuStrip m_contextMenu;
        protected ThemedTooltipForm m_toolTip;
        protected System.Drawing.Bitmap m_currentThumbnail;
        /// <summary>
        /// Key of the document the cached thumbnail belongs to; it is cleared together with the
        /// thumbnail.
        /// </summary>
        protected string m_currentThumbnailDocumentKey;
        /// <summary>
        /// Set to null each time the properties, thumbnail setting or mass options change.
        /// </summary>
        protected string m_lastTooltipText;
        protected string m_lastTooltipDocumentKey;
        protected bool m_isActive;
        protected bool m_showThumbnail;
        protected int m_tooltipOpacityPercent;
        protected MassDisplayPrecisionOption m_massPrecision;
        protected MassDisplayUnitOption m_massUnit;
        protected IReadOnlyList<(string Header, string Value)> m_tooltipProperties;
        /// <summary>
        /// Each entry is owned by this list and disposed when it is removed or cleared.
        /// </summary>
        protected readonly List<HoverPinnedTooltip> m_pinnedTooltips = new List<HoverPinnedTooltip>();

        protected abstract void ShowContextMenu();
        /// <summary>
        /// Receives the pinned tooltip itself as sender, because HoverPinnedTooltip re-raises its
        /// form's click with itself as sender.
        /// </summary>
        protected abstract void OnPinnedTooltipClicked(object sender, EventArgs e);

        protected HoverTooltipBase(
            string displayName,
            string internalName,
            Inventor.CommandTypesEnum commandType,
            string clientId,
            string description,
            string tooltip,
            System.Drawing.Icon standardIcon,
            System.Drawing.Icon largeIcon,
            Inventor.ButtonDisplayEnum displayType,
            string helpUrl = null)
            : base(displayName, internalName, commandType, clientId, description, tooltip, standardIcon, largeIcon, displayType, helpUrl)
        {
        }

        protected HoverTooltipBase(
            string displayName,
            string internalName,
            Inventor.CommandTypesEnum commandType,
            string clientId,
            string description,
            string tooltip,
            Inventor.ButtonDisplayEnum displayType,
            string helpUrl = null)
            : base(displayName, internalName, commandType, clientId, description, tooltip, displayType, helpUrl)
        {
        }

        protected void UpdatePinnedTooltips(View view)
        {
            // With no view or no pins there is nothing to reposition.
            if (view == null || m_pinnedTooltips.Count == 0)
            {
                return;
            }

            // Each tooltip recomputes its own screen position from its model point, so this must
            // run whenever the camera or view frame changes.
            foreach (var pinnedTooltip in m_pinnedTooltips)
            {
                pinnedTooltip.UpdatePosition(view);
            }
        }

        protected void ClearPinnedTooltips()
        {
            // The handlers come off before Dispose, so a disposed tooltip cannot call back into
            // this command.
            foreach (var pinnedTooltip in m_pinnedTooltips)
            {
                pinnedTooltip.Clicked -= PinnedTooltip_Clicked;
                pinnedTooltip.TooltipMouseUp -= PinnedTooltip_TooltipMouseUp;
                pinnedTooltip.Dispose();
            }

            // The list is empty afterwards, and a second call does nothing.
            m_pinnedTooltips.Clear();
        }

        protected void RemovePinnedTooltip(string uniqueKey)
        {
            if (string.IsNullOrWhiteSpace(uniqueKey))
            {
                return;
            }

            // The loop walks backwards so RemoveAt never shifts an entry that has not been checked
            // yet. Every case-insensitive match is removed. For example, keys "A", "b", "a" with
            // "a" remove index 2, skip index 1, then remove index 0.
            for (int index = m_pinnedTooltips.Count - 1; index >= 0; index--)
            {
                var pinnedTooltip = m_pinnedTooltips[index];
                if (!string.Equals(pinnedTooltip.UniqueKey, uniqueKey, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                m_pinnedTooltips.RemoveAt(index);
                pinnedTooltip.Clicked -= PinnedTooltip_Clicked;
                pinnedTooltip.TooltipMouseUp -= PinnedTooltip_TooltipMouseUp;
                pinnedTooltip.Dispose();
            }
        }

        protected void ToolTip_TooltipMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Only the right button opens the menu; other buttons are ignored here.
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                ShowContextMenu();
            }
        }

        protected void PinnedTooltip_TooltipMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                ShowContextMenu();
            }
        }

        protected void PinnedTooltip_Clicked(object sender, EventArgs e)
        {
            OnPinnedTooltipClicked(sender, e);
        }

        protected void ContextMenu_Closed(object sender, System.Windows.Forms.ToolStripDropDownClosedEventArgs e)
        {
            // Only the current menu is detached and cleared, so a replaced menu closing late
            // leaves the newer field alone.
            if (ReferenceEquals(sender, m_contextMenu))
            {
                m_contextMenu.Closed -= ContextMenu_Closed;
                m_contextMenu = null;
            }
        }

        protected void DisposeContextMenu()
        {
            // Returning early on null makes repeated calls harmless.
            if (m_contextMenu is null)
            {
                return;
            }

            m_contextMenu.Closed -= ContextMenu_Closed;
            m_contextMenu.Dispose();
            m_contextMenu = null;
        }

        internal void UpdateTooltipProperties(IReadOnlyList<(string Header, string Value)> properties)
        {
            m_tooltipProperties = properties;
            m_lastTooltipText = null;
            OnUpdateTooltipPropertiesExtras(properties);
        }

        internal void UpdateShowThumbnail(bool showThumbnail)
        {
            m_showThumbnail = showThumbnail;
            // Turning thumbnails off frees the cached bitmap and forgets its document key, while
            // turning them on keeps nothing cached.
            if (!showThumbnail)
            {
                m_currentThumbnail?.Dispose();
                m_currentThumbnail = null;
                m_currentThumbnailDocumentKey = null;
            }

            m_lastTooltipText = null;
            OnUpdateShowThumbnailExtras(showThumbnail);
        }

        internal void UpdateTooltipOpacity(int opacityPercent)
        {
            // Opacity is kept between 75 and 100 percent, so 50 becomes 75 and 120 becomes 100.
            // The clamped value goes to the live tooltip, if any, and to every pinned one.
            m_tooltipOpacityPercent = Math.Clamp(opacityPercent, 75, 100);
            m_toolTip?.UpdateOpacity(m_tooltipOpacityPercent);
            foreach (var pinnedTooltip in m_pinnedTooltips)
            {
                pinnedTooltip.UpdateOpacity(m_tooltipOpacityPercent);
            }
        }

        /// <summary>
        /// Sets mass display formatting.
        /// </summary>
        /// <param name="massUnit">Unit used for mass display.</param>
        /// <param name="massPrecision">Decimal precision used for mass display.</param>
        internal void UpdateMassDisplayOptions(MassDisplayUnitOption massUnit, MassDisplayPrecisionOption massPrecision)
        {
            m_massUnit = massUnit;
            m_massPrecision = massPrecision;
            m_lastTooltipText = null;
            OnUpdateMassDisplayOptionsExtras(massUnit, massPrecision);
        }

        /// <summary>
        /// The hooks run after the base fields are updated, so overrides see the new values.
        /// </summary>
        protected virtual void OnUpdateShowThumbnailExtras(bool showThumbnail)
        {
        }

        protected virtual void OnUpdateMassDisplayOptionsExtras(MassDisplayUnitOption massUnit, MassDisplayPrecisionOption massPrecision)
        {
        }

        protected virtual void OnUpdateTooltipPropertiesExtras(IReadOnlyList<(string Header, string Value)> properties)
        {
        }
    }
}
