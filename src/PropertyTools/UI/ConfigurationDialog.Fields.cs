/*
 * Declares the controls and in-memory editing state of the configuration dialog, plus its
 * constructor. The constructor stores the panel manager and module inputs, then builds the form in
 * a fixed sequence: layout, module tabs, loading saved settings, theming, and finally showing the
 * general tab. Each later step depends on the earlier ones, because settings are loaded into
 * controls that must already exist, and the theme is applied to controls and module pages that are
 * already in place. Progress text and log entries mark each stage, and a failure at any stage is
 * logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PropertyTools.Configuration;
using PropertyTools.Modules;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    internal sealed partial class ConfigurationDialog : Form
    {
        /// <summary>
        /// Every control is created by a field initializer, and these run before the constructor
        /// body. So InitializeComponents and the steps after it find all these instances already
        /// allocated and only need to configure, place and wire them.
        /// </summary>
        private readonly CheckBox m_allowEditingReadOnlyCheckBox = new CheckBox();
        private readonly ComboBox m_relaxMandatoryOnMultiSelectComboBox = new ComboBox();
        private readonly ComboBox m_relaxMandatoryOnSingleComponentComboBox = new ComboBox();
        private readonly Button m_browseButton = new Button();
        private readonly Button m_aboutDialogLogoAutoButton = new Button();
        private readonly Button m_aboutDialogLogoBrowseButton = new Button();
        private readonly Label m_aboutDialogLogoLabel = new Label();
        private readonly TextBox m_aboutDialogLogoTextBox = new TextBox();
        private readonly Button m_cancelButton = new Button();
        private readonly Button m_applyButton = new Button();
        private readonly Button m_okButton = new Button();
        private readonly Button m_helpButton = new Button();
        private readonly Label m_configurationFolderLabel = new Label();
        private readonly CheckBox m_enableLoggingCheckBox = new CheckBox();
        private readonly LinkLabel m_logFolderLinkLabel = new LinkLabel();
        private readonly Label m_themeModeInfoLabel = new Label();
        private readonly TableLayoutPanel m_otherLayout = new TableLayoutPanel();
        private readonly Button m_saveButton = new Button();
        private readonly Label m_tabNameLabel = new Label();
        private readonly Panel m_tabBodyBorderPanel = new Panel();
        private readonly Panel m_tabContentPanel = new Panel();
        private readonly FlowLayoutPanel m_tabHeaderPanel = new FlowLayoutPanel();
        private readonly FlowLayoutPanel m_moduleTabHeaderPanel = new FlowLayoutPanel();
        private readonly TextBox m_configurationFolderTextBox = new TextBox();
        private readonly Button m_colourTabButton = new Button();
        private readonly Panel m_colourTabPage = new Panel();
        private readonly Button m_generalTabButton = new Button();
        private readonly Button m_movePropertyDownButton = new Button();
        private readonly Button m_movePropertyUpButton = new Button();
        private readonly Button m_addPropertyButton = new Button();
        private readonly Button m_cancelPropertyButton = new Button();
        private readonly Button m_savePropertyButton = new Button();
        private readonly Panel m_generalTabPage = new Panel();
        private readonly CheckBox m_isCustomPropertyCheckBox = new CheckBox();
        private readonly Label m_propertyIdLabel = new Label();
        private readonly TextBox m_propertyIdTextBox = new TextBox();
        private readonly CheckBox m_isReadOnlyPropertyCheckBox = new CheckBox();
        private readonly CheckBox m_isMandatoryCheckBox = new CheckBox();
        private readonly Label m_propertyDisplayNameLabel = new Label();
        private readonly TextBox m_propertyDisplayNameTextBox = new TextBox();
        private readonly Label m_propertyNameLabel = new Label();
        private readonly TextBox m_propertyNameTextBox = new TextBox();
        private readonly ComboBox m_propertyTypeComboBox = new ComboBox();
        private readonly Label m_propertyTypeLabel = new Label();
        private readonly ListBox m_propertyListBox = new ListBox();
        private readonly ContextMenuStrip m_propertyListContextMenu = new ContextMenuStrip();
        private readonly ToolStripMenuItem m_deletePropertyMenuItem = new ToolStripMenuItem("Delete property");
        private readonly ToolStripMenuItem m_duplicatePropertyMenuItem = new ToolStripMenuItem("Duplicate property");
        private readonly ToolTip m_dialogToolTip = new ToolTip();
        private readonly GroupBox m_propertyEditorGroupBox = new GroupBox();
        private readonly Button m_propertiesTabButton = new Button();
        private readonly Panel m_propertiesTabPage = new Panel();
        private readonly Button m_listsTabButton = new Button();
        private readonly Panel m_listsTabPage = new Panel();
        private readonly Button m_docCategoryTabButton = new Button();
        private readonly Panel m_docCategoryTabPage = new Panel();
        private readonly Button m_groupsTabButton = new Button();
        private readonly DocCategoryControl m_docCategoryControl = new DocCategoryControl();
        private readonly SplitContainer m_propertiesSplitContainer = new SplitContainer();
        private readonly Label m_propertyPanelTitleLabel = new Label();
        private readonly TextBox m_propertyPanelTitleTextBox = new TextBox();
        private readonly TextBox m_tabNameTextBox = new TextBox();
        /// <summary>
        /// The preview, default-button and value-label maps use ordinal comparison, so lookups in
        /// them must use exactly the key casing they were added with.
        /// </summary>
        private readonly Dictionary<string, Panel> m_colourPreviewBorderPanels = new Dictionary<string, Panel>(StringComparer.Ordinal);
        private readonly Dictionary<string, Panel> m_colourPreviewPanels = new Dictionary<string, Panel>(StringComparer.Ordinal);
        private readonly Dictionary<string, Button> m_colourDefaultButtons = new Dictionary<string, Button>(StringComparer.Ordinal);
        /// <summary>
        /// The chosen-colour maps ignore case, so keys differing only in casing share one entry.
        /// The value type is nullable, so a key can be present with a null colour, which is not the
        /// same as the key being absent.
        /// </summary>
        private readonly Dictionary<string, Color?> m_selectedColours = new Dictionary<string, Color?>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kept separately from m_selectedColours, so a key can hold one colour for the light
        /// palette and another for the dark palette.
        /// </summary>
        private readonly Dictionary<string, Color?> m_selectedDarkColours = new Dictionary<string, Color?>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Label> m_colourValueLabels = new Dictionary<string, Label>(StringComparer.Ordinal);
        /// <summary>
        /// Ordinal-keyed map from a colour key to an integer position.
        /// </summary>
        private readonly Dictionary<string, int> m_colourKeyIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Button m_resetAllColoursButton = new Button();
        private readonly Label m_colourModeLabel = new Label();
        private readonly ComboBox m_colourModeComboBox = new ComboBox();
        private readonly Label m_propertyListLabel = new Label();
        private readonly ComboBox m_propertyListComboBox = new ComboBox();
        private readonly Label m_linkedListPropertyLabel = new Label();
        private readonly TextBox m_linkedListPropertyTextBox = new TextBox();
        private readonly ListView m_linkedListMappingsListView = new ListView();
        private readonly Button m_addLinkedListMappingButton = new Button();
        private readonly Button m_editLinkedListMappingButton = new Button();
        private readonly Button m_deleteLinkedListMappingButton = new Button();
        private readonly Label m_propertiesHeaderLabel = new Label();
        private readonly SplitContainer m_listsSplitContainer = new SplitContainer();
        private readonly Label m_listsHeaderLabel = new Label();
        private readonly Button m_moveListUpButton = new Button();
        private readonly Button m_moveListDownButton = new Button();
        private readonly ListBox m_listsListBox = new ListBox();
        private readonly ContextMenuStrip m_listsListContextMenu = new ContextMenuStrip();
        private readonly ToolStripMenuItem m_deleteListMenuItem = new ToolStripMenuItem("Delete list");
        private readonly Button m_addListButton = new Button();
        private readonly GroupBox m_listEditorGroupBox = new GroupBox();
        private readonly Label m_listNameLabel = new Label();
        private readonly TextBox m_listNameTextBox = new TextBox();
        private readonly CheckBox m_listOnlyCheckBox = new CheckBox();
        private readonly CheckBox m_allowBlankCheckBox = new CheckBox();
        private readonly Label m_listValuesLabel = new Label();
        private readonly ListBox m_listValuesListBox = new ListBox();
        private readonly CheckBox m_listValueCategoryCheckBox = new CheckBox();
        private readonly Label m_listValueSubItemToLabel = new Label();
        private readonly ComboBox m_listValueSubItemToComboBox = new ComboBox();
        private readonly Button m_moveListValueUpButton = new Button();
        private readonly Button m_moveListValueDownButton = new Button();
        private readonly Button m_addListValueButton = new Button();
        private readonly Button m_editListValueButton = new Button();
        private readonly Button m_deleteListValueButton = new Button();
        private readonly Button m_saveListButton = new Button();
        private readonly Button m_cancelListButton = new Button();
        /// <summary>
        /// Only the list reference is readonly; list definitions are added, removed and reordered
        /// in place.
        /// </summary>
        private readonly List<PropertyPanelListDefinition> m_listDefinitions = new List<PropertyPanelListDefinition>();
        private readonly ContextMenuStrip m_listValuesContextMenu = new ContextMenuStrip();
        private readonly ToolStripMenuItem m_editListValueMenuItem = new ToolStripMenuItem("Edit value(s)");
        private readonly ToolStripMenuItem m_addListValueMenuItem = new ToolStripMenuItem("Add value(s)");
        private readonly ToolStripMenuItem m_deleteListValueMenuItem = new ToolStripMenuItem("Delete");
        private readonly TextBox m_hideIfPropertyNameTextBox = new TextBox();
        private readonly ComboBox m_hideIfOperatorComboBox = new ComboBox();
        private readonly TextBox m_hideIfValueTextBox = new TextBox();
        private readonly Button m_clearHideRuleButton = new Button();
        private readonly Button m_testHideRuleButton = new Button();
        private readonly ComboBox m_hideIfSourceTypeComboBox = new ComboBox();
        private readonly ComboBox m_hideIfSubTypeValueComboBox = new ComboBox();
        private readonly TextBox m_propertyTooltipTextBox = new TextBox();
        private readonly Button m_otherTabButton = new Button();
        private readonly Panel m_otherTabPage = new Panel();
        private readonly CheckBox m_hoverShowThumbnailCheckBox = new CheckBox();
        private readonly TextBox m_hoverTooltipOpacityTextBox = new TextBox();
        private readonly ComboBox m_massPrecisionComboBox = new ComboBox();
        private readonly ComboBox m_massUnitComboBox = new ComboBox();
        private readonly CheckBox m_thicknessShowRayCheckBox = new CheckBox();
        private readonly CheckBox m_thicknessShowThumbnailCheckBox = new CheckBox();
        private readonly TextBox m_thicknessTooltipOpacityTextBox = new TextBox();
        private readonly TextBox m_thicknessRayLengthTextBox = new TextBox();
        private readonly ComboBox m_hoverPropertyGroupComboBox = new ComboBox();
        private readonly ComboBox m_thicknessTooltipGroupComboBox = new ComboBox();
        /// <summary>
        /// These counters start at 1 for each new dialog and are writable. Code that creates lists,
        /// list items or properties can therefore advance them as new ids are handed out.
        /// </summary>
        private int m_nextListId = 1;
        private int m_nextListItemId = 1;
        /// <summary>
        /// Only the reference is readonly; the contents change as properties are added, duplicated,
        /// reordered or deleted.
        /// </summary>
        private readonly List<PropertyPanelPropertyDefinition> m_propertyDefinitions = new List<PropertyPanelPropertyDefinition>();
        private int m_nextPropertyId = 1;
        /// <summary>
        /// Keeps the four parts of each module tab together (tab key, header button, page panel and
        /// hosted content), so one key leads to all of them.
        /// </summary>
        private readonly List<(string TabKey, Button Button, Panel Page, Control Content)> m_moduleTabs = new List<(string TabKey, Button Button, Panel Page, Control Content)>();
        /// <summary>
        /// Keyed by an ordinal string comparer, so the key used for a lookup must match the stored
        /// key's casing exactly.
        /// </summary>
        private readonly Dictionary<string, CheckBox> m_moduleEnabledCheckBoxes = new Dictionary<string, CheckBox>(StringComparer.Ordinal);
        /// <summary>
        /// Starts on the general tab, which is also the tab the constructor shows last. The field
        /// therefore matches the visible tab from the moment construction finishes.
        /// </summary>
        private string m_activeTabKey = GeneralTabKey;
        /// <summary>
        /// Holds the light palette until ApplyTheme runs during construction and may replace it.
        /// </summary>
        private PanelColors m_currentColors = PanelColors.Light;

        /// <summary>
        /// Only propertyPanelManager is required. The modules, module metadata, licence list,
        /// progress callback and disable flag are optional, so a bare call with just the manager
        /// builds a dialog with no module tabs.
        /// </summary>
        public ConfigurationDialog(PropertyPanelManager propertyPanelManager, IReadOnlyList<IPropertyToolsModule>? modules = null, IReadOnlyList<ModuleMetadata>? allModuleInfos = null, IReadOnlyCollection<string>? nonLicensedModuleIds = null, bool disableNonLicensedModuleSettings = false, Action<string>? progressCallback = null)
        {
            // Throws before any field is assigned, so a null manager never produces a
            // half-initialized dialog.
            ArgumentNullException.ThrowIfNull(propertyPanelManager);
            m_propertyPanelManager = propertyPanelManager;
            // Null inputs become empty arrays, so code that reads m_modules or
            // m_nonLicensedModuleIds can enumerate them without its own null checks.
            m_modules = modules ?? Array.Empty<IPropertyToolsModule>();
            m_nonLicensedModuleIds = nonLicensedModuleIds ?? Array.Empty<string>();
            m_disableNonLicensedModuleSettings = disableNonLicensedModuleSettings;
            // Gives the category control its application reference before any layout or loading
            // step runs.
            m_docCategoryControl.InventorApp = propertyPanelManager.InventorApp;

            // Each stage writes a log entry before it starts. If construction fails, the last
            // entry shows which stage was running.
            try
            {
                PropertyToolsLog.Write(nameof(ConfigurationDialog), "Initializing configuration dialog components.");
                // The null-conditional call makes progress reporting optional; with no callback,
                // the messages are simply skipped.
                progressCallback?.Invoke("Initializing layout…");
                InitializeComponents(progressCallback);
                PropertyToolsLog.Write(nameof(ConfigurationDialog), "Initializing configuration dialog module tabs.");
                // Module tabs are built after the core layout, so they can be added alongside the
                // built-in tabs. This call receives the modules parameter as passed, not
                // m_modules.
                InitializeModuleTabs(modules, allModuleInfos, progressCallback);
                PropertyToolsLog.Write(nameof(ConfigurationDialog), "Loading configuration dialog settings.");
                progressCallback?.Invoke("Loading settings…");
                // Loading runs only after every control and module tab exists, because it fills
                // those controls with the stored settings.
                LoadConfiguration();
                // The flag is cleared after loading, so any value it was given while settings were
                // loaded does not carry over into the user's session.
                m_applyMessageShown = false;
                PropertyToolsLog.Write(nameof(ConfigurationDialog), "Applying configuration dialog theme.");
                progressCallback?.Invoke("Applying theme…");
                // The theme is applied after loading, so it covers every control built by the
                // earlier steps, module tabs included.
                ApplyTheme();
                // Showing the general tab comes last, once the content is loaded and themed.
                ShowTab(GeneralTabKey);
                PropertyToolsLog.Write(nameof(ConfigurationDialog), "Configuration dialog initialized successfully.");
            }
            catch (Exception ex)
            {
                // The exception is logged with its details, then rethrown with a bare throw, which
                // keeps the original stack trace. The caller still sees the failure and gets no
                // dialog instance.
                PropertyToolsLog.Write(nameof(ConfigurationDialog), "Configuration dialog initialization failed.", ex);
                throw;
            }
        }
    }
}
