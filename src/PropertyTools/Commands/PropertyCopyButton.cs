/*
 * Registers the "Properties Copy" ribbon button with Inventor and routes it to a
 * PropertyPanelManager. The constructor checks its arguments, creates the button definition, hooks
 * OnExecute through ComAwareEventInfo, and then applies themed icons. UpdateAvailability enables
 * the button from the manager's CanCopyPropertiesFromCurrentTarget. OnExecute runs the copy and
 * logs any failure. Dispose detaches the handler and drops both references.
 */
using System;
using System.Runtime.InteropServices;
using Inventor;
using PropertyTools.UI;
using PropertyTools.Utilities;
using Application = Inventor.Application;

namespace PropertyTools.Commands
{
    internal sealed partial class PropertyCopyButton
    {
        private readonly Application m_inventorApp;
        private readonly string m_clientId;
        private readonly PropertyPanelManager m_propertyPanelManager;
        private ButtonDefinition m_buttonDefinition;
        /// <summary>
        /// Kept in a field so Dispose can remove the exact delegate that was added.
        /// </summary>
        private ButtonDefinitionSink_OnExecuteEventHandler m_executeHandler;

        internal ButtonDefinition ButtonDefinition => m_buttonDefinition;

        internal Application InventorApplication => m_inventorApp;

        public PropertyCopyButton(string clientId, PropertyPanelManager propertyPanelManager)
        {
            // Both checks throw before any Inventor call is made.
            System.ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
            System.ArgumentNullException.ThrowIfNull(propertyPanelManager);

            m_clientId = clientId;
            m_propertyPanelManager = propertyPanelManager;
            m_inventorApp = propertyPanelManager.InventorApp;
            // The definition must exist before RefreshAppearance, which returns without effect
            // while m_buttonDefinition is null.
            CreateButtonDefinition();
            RefreshAppearance();
        }

        /// <summary>
        /// Creates the ribbon definition and subscribes OnExecute; Dispose removes the handler the
        /// same way.
        /// </summary>
        private void CreateButtonDefinition()
        {
            // The internal name combines the client id with a fixed suffix. The icons are null
            // here and are set afterwards by RefreshAppearance.
            m_buttonDefinition = m_inventorApp.CommandManager.ControlDefinitions.AddButtonDefinition(
                "Properties Copy",
                m_clientId + ":PropertyTools:PropertyCopyCmd",
                CommandTypesEnum.kQueryOnlyCmdType,
                m_clientId,
                "Copies the configured properties of the active document or the selected component, to paste them into other documents with Properties Paste.",
                "Copies the configured properties of the current document or component.",
                null,
                null,
                ButtonDisplayEnum.kDisplayTextInLearningMode);

            m_executeHandler = OnExecute;
            var eventInfo = new ComAwareEventInfo(typeof(ButtonDefinitionSink_Event), "OnExecute");
            eventInfo.AddEventHandler(m_buttonDefinition, m_executeHandler);
        }

        internal void RefreshAppearance()
        {
            // The color is read from the current theme, so calling this again recolors the icons
            // after a theme change.
            var ribbonIconColor = ThemeHelper.GetRibbonIconColor(m_inventorApp);
            using (var baseIcon = ThemeImageHelper.LoadResourceBitmap("PropertyCopy.png"))
            {
                // A missing resource or a disposed button leaves the icons unchanged.
                if (baseIcon is null || m_buttonDefinition is null) return;
                // Standard and large icons are rendered at 16 and 32 pixels, and both bitmaps are
                // disposed once they are converted.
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
            // Whether the button is enabled depends only on the manager's current target.
            var enabled = m_propertyPanelManager.CanCopyPropertiesFromCurrentTarget();
            if (m_buttonDefinition is not null)
            {
                m_buttonDefinition.Enabled = enabled;
            }
        }

        /// <summary>
        /// Exceptions are logged and not thrown back into Inventor.
        /// </summary>
        private void OnExecute(NameValueMap context)
        {
            try
            {
                m_propertyPanelManager.ExecutePropertyCopy();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(PropertyCopyButton), "Property Copy command failed.", ex);
            }
        }

        public void Dispose()
        {
            try
            {
                // Removal failures are swallowed, and the fields are cleared anyway, so a second
                // Dispose does nothing.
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
