/*
 * Registers the "Properties Paste" ribbon button with Inventor and routes it to a
 * PropertyPanelManager. The constructor checks its arguments, creates the button definition, hooks
 * OnExecute through ComAwareEventInfo, and applies themed icons. It then sets the enabled state
 * right away, so the button starts disabled until a copy cache exists. OnExecute runs the paste
 * and logs failures, and Dispose detaches the handler and drops both references.
 */
using System;
using System.Runtime.InteropServices;
using PropertyTools.UI;
using PropertyTools.Utilities;
using Inventor;
using Application = Inventor.Application;

namespace PropertyTools.Commands
{
    internal sealed partial class PropertyPasteButton
    {
        private readonly Application m_inventorApp;
        private readonly string m_clientId;
        private readonly PropertyPanelManager m_propertyPanelManager;
        private ButtonDefinition m_buttonDefinition;
        /// <summary>
        /// Kept in a field so Dispose can remove the same delegate it added.
        /// </summary>
        private ButtonDefinitionSink_OnExecuteEventHandler m_executeHandler;

        internal ButtonDefinition ButtonDefinition => m_buttonDefinition;

        internal Application InventorApplication => m_inventorApp;

        public PropertyPasteButton(string clientId, PropertyPanelManager propertyPanelManager)
        {
            // Both checks throw before anything is registered with Inventor.
            System.ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
            System.ArgumentNullException.ThrowIfNull(propertyPanelManager);

            m_clientId = clientId;
            m_propertyPanelManager = propertyPanelManager;
            m_inventorApp = propertyPanelManager.InventorApp;
            CreateButtonDefinition();
            // Icons need the definition, since RefreshAppearance returns early while it is null.
            RefreshAppearance();
            // The document argument is not read; availability comes from the manager's cache
            // alone.
            UpdateAvailability(null);
        }

        /// <summary>
        /// Creates the ribbon definition and subscribes OnExecute; Dispose removes the handler the
        /// same way.
        /// </summary>
        private void CreateButtonDefinition()
        {
            // The internal name is the client id plus a fixed suffix, and the icons start as null
            // until RefreshAppearance sets them.
            m_buttonDefinition = m_inventorApp.CommandManager.ControlDefinitions.AddButtonDefinition(
                "Properties Paste",
                m_clientId + ":PropertyTools:PropertyPasteCmd",
                CommandTypesEnum.kQueryOnlyCmdType,
                m_clientId,
                "Pastes copied properties into the active document or every selected component; you choose which properties are written.",
                "Pastes the copied properties into the current document or components.",
                null,
                null,
                ButtonDisplayEnum.kDisplayTextInLearningMode);

            m_executeHandler = OnExecute;
            var eventInfo = new ComAwareEventInfo(typeof(ButtonDefinitionSink_Event), "OnExecute");
            eventInfo.AddEventHandler(m_buttonDefinition, m_executeHandler);
        }

        internal void RefreshAppearance()
        {
            // The color is taken from the current theme, so calling this again after a theme
            // change recolors both icons.
            var ribbonIconColor = ThemeHelper.GetRibbonIconColor(m_inventorApp);
            using (var baseIcon = ThemeImageHelper.LoadResourceBitmap("PropertyPaste.png"))
            {
                // Without the resource bitmap or a live definition, the icons are left as they
                // are.
                if (baseIcon is null || m_buttonDefinition is null) return;
                // Icons are rendered at 16 and 32 pixels for standard and large size, and the
                // bitmaps are disposed after conversion.
                using (var standardIcon = ThemeImageHelper.CreateThemedBitmap(baseIcon, 16, ribbonIconColor, false))
                using (var largeIcon = ThemeImageHelper.CreateThemedBitmap(baseIcon, 32, ribbonIconColor, false))
                {
                    m_buttonDefinition.StandardIcon = PictureDispConverter.ToIPictureDisp(standardIcon);
                    m_buttonDefinition.LargeIcon = PictureDispConverter.ToIPictureDisp(largeIcon);
                }
            }
        }

        internal void UpdateAvailability(Document document)
        {
            // Pasting is allowed only when the manager holds copied properties.
            var enabled = m_propertyPanelManager.HasCopyPasteCache;
            if (m_buttonDefinition is null)
            {
                return;
            }

            try
            {
                // Setting Enabled can throw, so the failure is logged and the next call sets it
                // again.
                m_buttonDefinition.Enabled = enabled;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(PropertyPasteButton), "UpdateAvailability: could not set Enabled on ribbon button (will retry on next Inventor event).", ex);
            }
        }

        /// <summary>
        /// Paste errors are logged and never reach Inventor.
        /// </summary>
        private void OnExecute(NameValueMap context)
        {
            try
            {
                m_propertyPanelManager.ExecutePropertyPaste();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(PropertyPasteButton), "Property Paste command failed.", ex);
            }
        }

        public void Dispose()
        {
            try
            {
                // Exceptions during removal are swallowed, and both fields are cleared anyway, so
                // repeated Dispose calls are harmless.
                if (m_buttonDefinition is not null && m_executeHandler is not null)
                {
                    var eventInfo = new ComAwareEventInfo(typeof(ButtonDefinitionSink_Event), "OnExecute");
                    eventInfo.RemoveEventHandler(m_buttonDefinition, m_executeHandler);
                }
            }
            catch
            {
            }

            m_buttonDefinition = null;
            m_executeHandler = null;
        }
    }
}
