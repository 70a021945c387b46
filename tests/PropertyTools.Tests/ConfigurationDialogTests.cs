/*
 * Builds the configuration dialog the way the add-in's configuration button does and shows it
 * non-modally. Tests set its private controls by reflection, press Apply, and read the saved XML
 * or reload the store. ConfigurationDialogHarness owns the session, the dialog and a
 * ConfigurationDialogModals instance whose timer answers message boxes and text prompts. A test
 * therefore queues text before the click that opens a prompt and reads the recorded messages
 * afterwards. ConfigurationDialogStoreRuleTests call PropertyToolsConfigurationStore.Save directly
 * on a temporary folder. The store caches its loaded data, so each read-back first invalidates the
 * cache.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using PropertyTools.Commands;
using PropertyTools.Configuration;
using PropertyTools.Modules;
using PropertyTools.Tests.StandIn;
using PropertyTools.UI;

namespace PropertyTools.Tests;

/// <summary>
/// The configuration dialog's jobs, through the dialog as ConfigurationButton opens it on the add-in
/// started on the stand-in host (Post.ipt active), driven through its controls and Apply. Run under
/// xvfb-run.
/// </summary>
public class ConfigurationDialogTests
{
    [Fact]
    public void General_setting_is_saved_to_the_configuration_file()
    {
        using var harness = new ConfigurationDialogHarness();

        // Controls are set directly, as a user would set them; Apply then reads them from the
        // dialog.
        harness.Control<TextBox>("m_propertyPanelTitleTextBox").Text = "Workshop properties";
        harness.Control<CheckBox>("m_allowEditingReadOnlyCheckBox").Checked = false;
        harness.Apply();

        // Settings are located by element name; the boolean is compared ignoring case, so both
        // "false" and "False" pass.
        XElement panel = harness.ConfigurationXml().Element("PropertyPanel")!;
        Assert.Equal("Workshop properties", panel.Element("Title")!.Value);
        Assert.Equal("false", panel.Element("AllowEditingReadOnlyFiles")!.Value, ignoreCase: true);
    }

    [Fact]
    public void Property_added_on_the_Properties_tab_is_saved_and_shown_by_the_panel()
    {
        using var harness = new ConfigurationDialogHarness();

        // Click asserts that the button is enabled and visible, so a tab or button hidden by the
        // dialog's state fails here instead of doing nothing.
        harness.ClickTab("m_propertiesTabButton");
        harness.Click("m_addPropertyButton");
        harness.Control<TextBox>("m_propertyNameTextBox").Text = "Stock Number";
        harness.Control<TextBox>("m_propertyDisplayNameTextBox").Text = "Stock";
        // Saving the property only changes the dialog's working list; the configuration file is
        // written by Apply.
        harness.Click("m_savePropertyButton");
        harness.Apply();

        XElement property = harness.ConfigurationXml().Descendants("Property")
            .Single(element => (string?)element.Attribute("Name") == "Stock Number");
        Assert.Equal("Stock", (string?)property.Attribute("DisplayName"));
        // RefreshPanel shows the panel if needed and requests a refresh, so the new property's
        // value is then read from Post.ipt.
        harness.RefreshPanel();
        Assert.Equal("ALU-SQ-40", harness.PanelValue("Stock Number"));
    }

    [Fact]
    public void New_property_refused_by_the_linked_list_check_is_added_once_when_saved_again()
    {
        using var harness = new ConfigurationDialogHarness();

        harness.ClickTab("m_propertiesTabButton");
        harness.Click("m_addPropertyButton");
        harness.Control<TextBox>("m_propertyNameTextBox").Text = "Stock Number";
        harness.Control<TextBox>("m_propertyDisplayNameTextBox").Text = "Stock";
        harness.Control<ComboBox>("m_propertyListComboBox").SelectedIndex = 1; // linked lists, with no iProperty named
        harness.Click("m_savePropertyButton");
        // The first save is refused with a linked-list message, which the modals helper has
        // already closed and recorded.
        Assert.Contains(harness.Modals.Messages, message => message.Contains("Linked list based on iProperty"));
        // Switching back to the first list option and saving again must add the property exactly
        // once, so the refused save must leave no partial entry behind.
        harness.Control<ComboBox>("m_propertyListComboBox").SelectedIndex = 0;
        harness.Click("m_savePropertyButton");
        harness.Apply();

        // With a predicate, Assert.Single fails on zero matches and on two.
        Assert.Single(harness.ConfigurationXml().Descendants("Property"), element => (string?)element.Attribute("Name") == "Stock Number");
    }

    [Fact]
    public void List_with_values_and_nesting_is_saved()
    {
        using var harness = new ConfigurationDialogHarness();

        harness.ClickTab("m_listsTabButton");
        harness.Click("m_addListButton");
        harness.Control<TextBox>("m_listNameTextBox").Text = "Finishes";
        // Queued before the click, because the Add values prompt is modal; the helper's timer
        // fills it with these lines and presses OK while the click is still running.
        harness.Modals.TypeIntoNextTextDialog("Coatings\r\nAnodised\r\nPowder coat\r\nRaw");
        // Each queued line becomes one list value, in order: Coatings, Anodised, Powder coat, Raw,
        // which gives indices 0 to 3 below.
        harness.Click("m_addListValueButton");
        ListBox values = harness.Control<ListBox>("m_listValuesListBox");
        // Index 0 (Coatings) is selected alone and marked as a category.
        SelectOnly(values, 0);
        harness.Control<CheckBox>("m_listValueCategoryCheckBox").Checked = true;
        // Indices 1 and 2 are selected together, so one parent choice applies to both values.
        SelectOnly(values, 1, 2);
        ComboBox parent = harness.Control<ComboBox>("m_listValueSubItemToComboBox");
        // Parent entries carry a "[Category] " prefix. FindStringExact gives -1 when the entry is
        // missing, which clears the selection, and the saved parents then fail the assertion.
        parent.SelectedIndex = parent.FindStringExact("[Category] Coatings");
        harness.Click("m_saveListButton");
        harness.Apply();

        XElement list = harness.SavedList("Finishes");
        // Missing attributes read as null through the nullable casts, and a missing CategoryItem
        // counts as false.
        var items = list.Elements("Item").Select(item => (
            Value: (string?)item.Attribute("Value"),
            Category: (bool?)item.Attribute("CategoryItem") ?? false,
            Parent: (int?)item.Attribute("SubItemTo"))).ToList();
        // The first item's Id is whatever the dialog assigned; its children must carry that value
        // in SubItemTo.
        int coatingsId = (int)list.Elements("Item").First().Attribute("Id")!;
        // Coatings is a category with no parent, Anodised and Powder coat point at Coatings, and
        // Raw was never selected and has no parent.
        Assert.Equal(new[] { ("Coatings", true, (int?)null), ("Anodised", false, coatingsId), ("Powder coat", false, coatingsId), ("Raw", false, (int?)null) }, items);
    }

    [Fact]
    public void Two_selected_categories_given_the_second_as_parent_leave_it_without_one()
    {
        using var harness = new ConfigurationDialogHarness();

        harness.ClickTab("m_listsTabButton");
        harness.Click("m_addListButton");
        harness.Control<TextBox>("m_listNameTextBox").Text = "Finishes";
        harness.Modals.TypeIntoNextTextDialog("Coatings\r\nPaints");
        harness.Click("m_addListValueButton");
        ListBox values = harness.Control<ListBox>("m_listValuesListBox");
        // Both values are selected and marked as categories, then Paints is chosen as the parent
        // of the selection: Coatings gets Paints, and Paints, which cannot be its own parent, gets
        // none.
        SelectOnly(values, 0, 1);
        harness.Control<CheckBox>("m_listValueCategoryCheckBox").Checked = true;
        ComboBox parent = harness.Control<ComboBox>("m_listValueSubItemToComboBox");
        parent.SelectedIndex = parent.FindStringExact("[Category] Paints");
        harness.Click("m_saveListButton");
        harness.Apply();

        List<XElement> items = harness.SavedList("Finishes").Elements("Item").ToList();
        // The expected SubItemTo values are [Paints' Id, null].
        Assert.Equal(new[] { (int?)items[1].Attribute("Id"), null }, items.Select(item => (int?)item.Attribute("SubItemTo")));
    }

    [Fact]
    public void A_nesting_only_list_change_is_saved()
    {
        using var harness = new ConfigurationDialogHarness();
        harness.ClickTab("m_listsTabButton");
        harness.Click("m_addListButton");
        harness.Control<TextBox>("m_listNameTextBox").Text = "Finishes";
        harness.Modals.TypeIntoNextTextDialog("Coatings\r\nAnodised");
        harness.Click("m_addListValueButton");
        SelectOnly(harness.Control<ListBox>("m_listValuesListBox"), 0);
        harness.Control<CheckBox>("m_listValueCategoryCheckBox").Checked = true;
        harness.Click("m_saveListButton");
        harness.Apply();

        // In a new dialog on the saved file only the nesting changes: Anodised goes under Coatings.
        harness.Reopen();
        harness.ClickTab("m_listsTabButton");
        // Finishes is the only list, so it sits at index 0.
        harness.Control<ListBox>("m_listsListBox").SelectedIndex = 0;
        SelectOnly(harness.Control<ListBox>("m_listValuesListBox"), 1);
        ComboBox parent = harness.Control<ComboBox>("m_listValueSubItemToComboBox");
        parent.SelectedIndex = parent.FindStringExact("[Category] Coatings");
        harness.Click("m_saveListButton");
        harness.Apply();

        // SavedList re-reads the file on each call; Id and SubItemTo are compared as text, and the
        // last item, Anodised, must point at the first, Coatings.
        Assert.Equal((string?)harness.SavedList("Finishes").Elements("Item").First().Attribute("Id"),
            (string?)harness.SavedList("Finishes").Elements("Item").Last().Attribute("SubItemTo"));
    }

    [Fact]
    public void Category_rule_is_saved_and_Test_Category_matches_the_active_document()
    {
        using var harness = new ConfigurationDialogHarness();

        harness.ClickTab("m_docCategoryTabButton");
        // The category editor is a child control, so its private fields are reached through the
        // static Field helper, which also searches base types.
        DocCategoryControl categories = harness.Control<DocCategoryControl>("m_docCategoryControl");
        int before = categories.GetCategories().Count;
        // These clicks call PerformClick directly, without the harness's enabled check and without
        // a DoEvents pump.
        ConfigurationDialogHarness.Field<Button>(categories, "m_addCategoryButton").PerformClick();
        ConfigurationDialogHarness.Field<TextBox>(categories, "m_categoryNameTextBox").Text = "Anodised parts";
        ConfigurationDialogHarness.Field<Button>(categories, "m_addRuleButton").PerformClick();
        Panel rules = ConfigurationDialogHarness.Field<Panel>(categories, "m_rulesPanel");
        // The first visible combo box in the rule row selects the source type.
        ComboBox source = RuleRow(rules).OfType<ComboBox>().First();
        source.SelectedItem = "iProperty"; // the table is rebuilt for a property rule
        // The row is read again after the source changes, because the rebuilt table holds new
        // controls and the earlier list points at discarded ones.
        List<Control> row = RuleRow(rules);
        // RuleRow keeps only visible controls, so the first text box is the property name and the
        // last is the value, whatever hidden fields other source types use.
        row.OfType<TextBox>().First().Text = "Finish";
        row.OfType<TextBox>().Last().Text = "Anodised";
        ConfigurationDialogHarness.Field<Button>(categories, "m_saveCategoryButton").PerformClick();
        // Listed first, so the test does not depend on which built-in category also matches.
        while (ConfigurationDialogHarness.Field<ListBox>(categories, "m_categoryListBox").SelectedIndex > 0)
            ConfigurationDialogHarness.Field<Button>(categories, "m_moveCategoryUpButton").PerformClick();
        harness.Apply();

        // The new category is the first Category element only because the loop above moved it to
        // the top.
        XElement category = harness.ConfigurationXml().Descendants("Category").First();
        Assert.Equal("Anodised parts", (string?)category.Attribute("Name"));
        // The test never chose an operator, so "Is" is the one the new rule received without being
        // set.
        XElement rule = Assert.Single(category.Elements("Rule"));
        Assert.Equal(("iProperty", "Finish", "Is", "Anodised"),
            ((string?)rule.Attribute("SourceType"), (string?)rule.Attribute("PropertyName"), (string?)rule.Attribute("Operator"), (string?)rule.Attribute("Value")));
        // Counting through the store confirms that exactly one category was added to those present
        // before, built-in ones included.
        Assert.Equal(before + 1, PropertyToolsConfigurationStore.Load().DocumentCategories.Count);

        // The test is run against the active Post.ipt and answers with a message box, recorded by
        // Modals. A match therefore means Post.ipt's Finish property is Anodised.
        ConfigurationDialogHarness.Field<Button>(categories, "m_testRuleButton").PerformClick();
        Assert.Equal("The active document matches category: 'Anodised parts'.", harness.Modals.Messages.Last());
    }

    [Fact]
    public void Other_setting_is_saved_behind_the_licence_gate()
    {
        using var harness = new ConfigurationDialogHarness();

        // The layout is disabled without a licence, but setting its controls in code still reaches
        // Apply, which saves them.
        Assert.False(harness.Control<TableLayoutPanel>("m_otherLayout").Enabled, "Without a licence the Other settings are disabled.");
        harness.Control<TextBox>("m_thicknessRayLengthTextBox").Text = "55";
        harness.Control<CheckBox>("m_hoverShowThumbnailCheckBox").Checked = false;
        harness.Apply();

        // Invalidated before Load so the values come from the file and not the cache, independent
        // of the invalidation inside Apply.
        PropertyToolsConfigurationStore.InvalidateCache();
        PropertyToolsConfigurationData saved = PropertyToolsConfigurationStore.Load();
        Assert.Equal(55, saved.ThicknessRayLengthMm);
        Assert.False(saved.HoverShowThumbnail);
        // The millimetre length is written as the plain integer text "55".
        Assert.Equal("55", harness.ConfigurationXml().Element("ThicknessAnalysis")!.Element("RayLengthMm")!.Value);
    }

    [Fact]
    public void Module_settings_page_is_saved_on_Apply()
    {
        // The fake module replaces the loader's modules, so its page is the only module tab.
        var module = new FakeModule();
        using var harness = new ConfigurationDialogHarness(module);

        harness.ClickModuleTab(module.ModuleId);
        // Visible is true only while both the page and the dialog around it are shown.
        Assert.True(module.Page.Visible, "The module's tab shows its settings page.");
        harness.Apply();

        // Apply must call Save on the module's page exactly once.
        Assert.Equal(1, module.Page.SaveCount);
        // The dialog reports each loading step through the callback the harness passes, and
        // ProgressSteps records them, 9 in all here.
        Assert.Equal(6 + 1 + 2, harness.ProgressSteps.Count); // the count ConfigurationButton gives its loading screen
    }

    [Fact]
    public void Every_tab_button_shows_its_page()
    {
        using var harness = new ConfigurationDialogHarness();
        // The groups tab button shares the document category page, so both buttons expect
        // m_docCategoryTabPage.
        var tabs = new (string Button, string Page)[]
        {
            ("m_colourTabButton", "m_colourTabPage"), ("m_propertiesTabButton", "m_propertiesTabPage"),
            ("m_listsTabButton", "m_listsTabPage"), ("m_docCategoryTabButton", "m_docCategoryTabPage"),
            ("m_groupsTabButton", "m_docCategoryTabPage"), ("m_otherTabButton", "m_otherTabPage"),
            ("m_generalTabButton", "m_generalTabPage"),
        };

        // Only the clicked button's page is checked; the visibility of the other pages is not.
        foreach ((string button, string page) in tabs)
        {
            harness.ClickTab(button);
            Assert.True(harness.Control<Panel>(page).Visible, $"{button} shows {page}.");
        }
    }

    /// <summary>
    /// Clears first so an earlier selection does not add to the given indices; with a single-select
    /// list box, SetSelected replaces the selection instead of adding to it.
    /// </summary>
    private static void SelectOnly(ListBox listBox, params int[] indices)
    {
        listBox.ClearSelected();
        foreach (int index in indices)
            listBox.SetSelected(index, true);
    }

    /// <summary>
    /// The rules panel must hold exactly one table; Single fails if a rebuild left two.
    /// </summary>
    private static List<Control> RuleRow(Panel rules) =>
        rules.Controls.OfType<TableLayoutPanel>().Single().Controls.Cast<Control>().Where(control => control.Visible).ToList();

    /// <summary>
    /// Supplies no ribbon buttons and does nothing on Initialize or Dispose; only its settings page
    /// is used.
    /// </summary>
    private sealed class FakeModule : IPropertyToolsModule
    {
        public FakeSettingsPage Page { get; } = new();

        public string ModuleId => "FakeModule";

        public string DisplayName => "Fake";

        public void Initialize(IModuleHost host) { }

        public IReadOnlyList<ModuleButtonDescriptor> GetRibbonButtons() => Array.Empty<ModuleButtonDescriptor>();

        /// <summary>
        /// Returns the same page instance on every call, so the test inspects the page the dialog
        /// actually hosts.
        /// </summary>
        public Control CreateSettingsPage() => Page;

        public void Dispose() { }
    }

    /// <summary>
    /// Counts its Save calls, which is all the Apply test needs.
    /// </summary>
    private sealed class FakeSettingsPage : UserControl, IModuleSettingsPage
    {
        public int SaveCount { get; private set; }

        public void Save() => SaveCount++;
    }
}

/// <summary>
/// The rules of PropertyToolsConfigurationStore the dialog rests on.
/// </summary>
public sealed class ConfigurationDialogStoreRuleTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own configuration folder,
    /// removed in Dispose.
    /// </summary>
    private readonly TemporaryConfiguration m_configuration = new();

    public void Dispose() => m_configuration.Dispose();

    [Fact]
    public void Special_hide_rule_is_kept_on_save()
    {
        var definition = new PropertyPanelPropertyDefinition
        {
            Id = 1, Name = "Stock Number", DisplayName = "Stock",
            HideIfSourceType = "Special", HideIfOperator = "Is not", HideIfValue = "Sheet metal",
        };

        Save(properties: new[] { definition });

        PropertyPanelPropertyDefinition loaded = Reload().PropertyDefinitions.Single(property => property.Name == "Stock Number");
        // The Special source type, operator and value must come back unchanged after a save and
        // reload.
        Assert.Equal(("Special", "Is not", "Sheet metal"), (loaded.HideIfSourceType, loaded.HideIfOperator, loaded.HideIfValue));
    }

    [Fact]
    public void List_items_keep_their_nesting()
    {
        var list = new PropertyPanelListDefinition { Id = 3, Name = "Finishes" };
        list.Items.Add(new PropertyPanelListItemDefinition { Id = 1, Value = "Coatings", IsCategory = true });
        list.Items.Add(new PropertyPanelListItemDefinition { Id = 2, Value = "Anodised", ParentCategoryId = 1 });

        Save(lists: new[] { list });

        // Assert.Single returns the one list, and fails if saving added lists or dropped this one.
        PropertyPanelListDefinition loaded = Assert.Single(Reload().ListDefinitions);
        Assert.Equal(new[] { ("Coatings", true, (int?)null), ("Anodised", false, (int?)1) },
            loaded.Items.Select(item => (item.Value, item.IsCategory, item.ParentCategoryId)));
        // GetLeafValues leaves out category items, so only Anodised remains.
        Assert.Equal(new[] { "Anodised" }, loaded.GetLeafValues());
    }

    [Fact]
    public void Save_writes_the_file_only_when_something_changed()
    {
        PropertyToolsConfigurationData first = Save(title: "Panel");
        var past = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The write time is moved far back so that a rewrite shows up whatever the clock
        // resolution.
        File.SetLastWriteTimeUtc(first.ConfigurationFilePath, past);
        // Cleared so the following saves do not start from the data the first save cached.
        PropertyToolsConfigurationStore.InvalidateCache();

        Save(title: "Panel");
        // Saving the same title must leave the write time at the value set above, meaning the file
        // was not rewritten.
        Assert.Equal(past, File.GetLastWriteTimeUtc(first.ConfigurationFilePath));

        Save(title: "Other panel");
        // A different title must rewrite the file.
        Assert.NotEqual(past, File.GetLastWriteTimeUtc(first.ConfigurationFilePath));
    }

    /// <summary>
    /// Every other setting has a fixed value, so two calls that differ only in title or definitions
    /// change nothing else.
    /// </summary>
    private PropertyToolsConfigurationData Save(
        string title = "Panel",
        IReadOnlyList<PropertyPanelPropertyDefinition>? properties = null,
        IReadOnlyList<PropertyPanelListDefinition>? lists = null) =>
        PropertyToolsConfigurationStore.Save(
            m_configuration.Folder, title, "Tab", null, false,
            otherColor: null, assemblyColor: null, partColor: null, drawingColor: null,
            showDebugPropertyPanelGroups: false, allowEditingReadOnlyFiles: true,
            relaxMandatoryOnMultiSelect: MandatoryRelaxMode.Strict, relaxMandatoryOnSingleComponent: MandatoryRelaxMode.Strict,
            massUnit: MassDisplayUnitOption.DocumentSettings, massPrecision: MassDisplayPrecisionOption.DocumentSettings,
            propertyDefinitions: properties ?? Array.Empty<PropertyPanelPropertyDefinition>(),
            listDefinitions: lists ?? Array.Empty<PropertyPanelListDefinition>(),
            documentCategories: Array.Empty<DocumentCategoryDefinition>(),
            propertyPanelGroups: Array.Empty<PropertyPanelGroupDefinition>(),
            thicknessShowRay: true, thicknessRayLengthMm: 30, hoverShowThumbnail: true, hoverTooltipOpacityPercent: 85);

    /// <summary>
    /// The cache is cleared before loading, so the result reflects the file just written.
    /// </summary>
    private static PropertyToolsConfigurationData Reload()
    {
        PropertyToolsConfigurationStore.InvalidateCache();
        return PropertyToolsConfigurationStore.Load();
    }
}

/// <summary>
/// The add-in on the stand-in with Post.ipt open and the panel shown, and the configuration dialog
/// built the way ConfigurationButton.ExecuteInternal builds it (the button's own arguments; test
/// modules, when given, in place of the loader's), shown non-modal.
/// </summary>
internal sealed class ConfigurationDialogHarness : IDisposable
{
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// With no modules passed, the harness reuses the button's own module list and metadata; with
    /// any passed, they supply both.
    /// </summary>
    public ConfigurationDialogHarness(params IPropertyToolsModule[] modules)
    {
        Session = new StandInSession();
        Session.Open("Post.ipt");
        // The manager is read once, and Reopen builds its new dialog on this same manager.
        Manager = Field<PropertyPanelManager>(Session.AddIn!, "m_propertyPanelManager");
        var button = Field<ConfigurationButton>(Session.AddIn!, "m_configurationButton");
        m_modules = modules.Length > 0 ? modules : Field<IReadOnlyList<IPropertyToolsModule>>(button, "m_modules");
        m_moduleInfos = modules.Length > 0
            ? modules.Select(module => new ModuleMetadata(module.ModuleId, module.DisplayName)).ToList()
            : Field<IReadOnlyList<ModuleMetadata>>(button, "m_allModuleInfos");
        m_button = button;
        Modals = new ConfigurationDialogModals();
        // Modals is created before the dialog, so its timer already runs when the dialog first
        // shows a message box.
        Dialog = OpenDialog();
    }

    private readonly ConfigurationButton m_button;
    private readonly IReadOnlyList<IPropertyToolsModule> m_modules;
    private readonly IReadOnlyList<ModuleMetadata> m_moduleInfos;

    private ConfigurationDialog OpenDialog()
    {
        // Same arguments as the button's construction, except that the progress callback records
        // each step in ProgressSteps.
        var dialog = new ConfigurationDialog(
            Manager,
            m_modules,
            m_moduleInfos,
            Field<IReadOnlyCollection<string>>(m_button, "m_nonLicensedModuleIds"),
            Field<bool>(m_button, "m_disableNonLicensedModuleSettings"),
            step => ProgressSteps.Add(step));
        // Show instead of ShowDialog keeps control with the test; DoEvents lets the dialog finish
        // loading before its fields are read.
        dialog.Show();
        System.Windows.Forms.Application.DoEvents();
        return dialog;
    }

    /// <summary>Closes the dialog (Cancel) and opens it again, as a second ConfigurationButton click would.</summary>
    public void Reopen()
    {
        // Cancel first, so the reopened dialog loads only what Apply saved.
        Click("m_cancelButton");
        Dialog.Dispose();
        Dialog = OpenDialog();
    }

    public StandInSession Session { get; }

    public PropertyPanelManager Manager { get; }

    public ConfigurationDialog Dialog { get; private set; }

    public ConfigurationDialogModals Modals { get; }

    public List<string> ProgressSteps { get; } = new();

    /// <summary>
    /// Reads a field of the current Dialog, so after Reopen it refers to controls of the new
    /// dialog.
    /// </summary>
    public T Control<T>(string fieldName) => Field<T>(Dialog, fieldName);

    public void Click(string buttonField)
    {
        Button button = Control<Button>(buttonField);
        // Fails the test here, because PerformClick raises no Click on a disabled or hidden
        // button.
        Assert.True(button.Enabled && button.Visible, $"{buttonField} can be clicked.");
        button.PerformClick();
        System.Windows.Forms.Application.DoEvents();
    }

    public void ClickTab(string tabButtonField) => Click(tabButtonField);

    public void ClickModuleTab(string tabKey)
    {
        // Module tab buttons are matched by the module id held in their Tag.
        Button button = Control<FlowLayoutPanel>("m_moduleTabHeaderPanel").Controls.OfType<Button>().Single(b => (string?)b.Tag == tabKey);
        button.PerformClick();
        System.Windows.Forms.Application.DoEvents();
    }

    /// <summary>
    /// Apply. The first Apply's "Configuration applied" notice is the only message allowed: a
    /// validation warning means nothing was saved.
    /// </summary>
    public void Apply()
    {
        // Only messages added by this Apply are checked.
        int before = Modals.Messages.Count;
        Click("m_applyButton");
        // Any message not starting with the applied notice, such as a validation warning, fails
        // the test; an Apply that shows no message passes.
        Assert.All(Modals.Messages.Skip(before), message => Assert.StartsWith("Configuration applied.", message));
        // Clears the store's cache so later reads see the file Apply wrote.
        PropertyToolsConfigurationStore.InvalidateCache();
    }

    public XElement ConfigurationXml()
    {
        string folder = Session.ConfigurationFolder;
        // Reads Property-tools_config.xml when it exists in the session's configuration folder,
        // otherwise Flow_config.xml.
        string path = File.Exists(Path.Combine(folder, "Property-tools_config.xml"))
            ? Path.Combine(folder, "Property-tools_config.xml")
            : Path.Combine(folder, "Flow_config.xml");
        return XDocument.Load(path).Root!;
    }

    public XElement SavedList(string name) =>
        ConfigurationXml().Element("PropertyPanel")!.Element("Lists")!.Elements("List")
            .Single(list => (string?)list.Attribute("Name") == name);

    public void RefreshPanel()
    {
        // The toggle command runs when the manager has no dockable window yet or the
        // PropertyToolsPanel window is hidden, so the panel is shown before refreshing.
        if (Field<object?>(Manager, "m_dockableWindow") == null
            || !((StandInHost.HostDockableWindow)Session.Application.UserInterfaceManager.DockableWindows["PropertyToolsPanel"]).Visible)
        {
            Session.Application.CommandManager.ControlDefinitions["PropertyTools:PropertyTools:TogglePropertyPanel"].Execute();
        }

        // The refresh keeps the theme and selection as they are; DoEvents lets it run before
        // values are read.
        Manager.RequestRefresh(applyTheme: false, resetSelection: false);
        System.Windows.Forms.Application.DoEvents();
    }

    public string PanelValue(string name)
    {
        var control = Field<PropertyPanelControl>(Manager, "m_panelControl");
        return control.CurrentDefinedPropertyValues.Single(value => value.Name == name).TextValue;
    }

    public static T Field<T>(object target, string name)
    {
        // Walks up the base types, because GetField with NonPublic does not return private fields
        // declared on a base class.
        for (Type? type = target.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo? field = type.GetField(name, Instance);
            if (field != null)
                return (T)field.GetValue(target)!;
        }

        // Reached only when no type in the chain declares the field.
        throw new MissingFieldException(target.GetType().Name, name);
    }

    public void Dispose()
    {
        // The dialog is closed before Modals is disposed, so message boxes raised while closing
        // are still answered; the session is disposed last.
        Dialog.Close();
        Dialog.Dispose();
        Modals.Dispose();
        Session.Dispose();
    }
}

/// <summary>
/// Answers the modal windows the dialog opens while a test drives it: a message box is read (its
/// text recorded) and closed with its first button; the text dialog of "Add values" gets the text
/// queued for it and OK. It polls from a WinForms timer, which ticks inside the modal loops.
/// </summary>
internal sealed class ConfigurationDialogModals : IDisposable
{
    /// <summary>
    /// Ticks every 50 ms on the UI thread, including inside modal loops.
    /// </summary>
    private readonly System.Windows.Forms.Timer m_timer = new() { Interval = 50 };
    /// <summary>
    /// Texts are used in queue order, one for each text dialog found.
    /// </summary>
    private readonly Queue<string> m_texts = new();

    public ConfigurationDialogModals()
    {
        m_timer.Tick += (_, _) => Answer();
        m_timer.Start();
    }

    public List<string> Messages { get; } = new();

    public void TypeIntoNextTextDialog(string text) => m_texts.Enqueue(text);

    private void Answer()
    {
        // ToList takes a copy, because closing a form changes OpenForms during the loop.
        foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
        {
            if (!form.Visible || !form.Modal)
                continue;

            // Message boxes are recognised by their nested form type name, and their text is read
            // from its private field.
            if (form.GetType().FullName == "System.Windows.Forms.MessageBox+MessageBoxForm")
            {
                Messages.Add(ConfigurationDialogHarness.Field<string>(form, "msgbox_text"));
                form.Close();
            }
            else if (m_texts.Count > 0 && Descendants(form).OfType<TextBox>().FirstOrDefault(box => box.Multiline) is TextBox textBox)
            {
                // The first multiline text box gets the queued text, then the form's AcceptButton
                // is pressed. With no text queued, such a dialog is left open.
                textBox.Text = m_texts.Dequeue();
                ((Button)form.AcceptButton!).PerformClick();
            }
        }
    }

    /// <summary>
    /// Depth-first: each child comes before its own descendants.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control control) =>
        control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

    public void Dispose()
    {
        // Stopped before disposal so no tick runs on a disposing instance.
        m_timer.Stop();
        m_timer.Dispose();
    }
}
