using System.Collections;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Inventor;
using PropertyTools.Configuration;
using PropertyTools.Tests.StandIn;
using PropertyTools.UI;
using StandInHost;

namespace PropertyTools.Tests;

/// <summary>
/// The property panel's jobs, through the manager as AddInServer creates it, on the stand-in's documents.
/// Run under xvfb-run: the panel is a real control in the dockable window's form.
/// </summary>
public class PropertyPanelTests
{
    /// <summary>
    /// Text the panel shows in a row when the targeted documents hold different values for that
    /// property.
    /// </summary>
    private const string Varies = "*varies*";

    // ---- The jobs -------------------------------------------------------------------------------

    [Fact]
    public void Panel_shows_the_documents_configured_properties()
    {
        // Disposing runs a final Check and tears down the session, its temporary samples and its
        // configuration.
        using var panel = new PanelHarness();
        panel.Open("Post.ipt");

        // The rows from the stored configuration come first, followed by the three special rows
        // marked "¤".
        Assert.Equal(
            new[] { "Description", "Subject", "Title", "Author", "Comments", "Part Number", "¤ Physical Mass", "¤ BOM Structure", "¤ Material Selector" },
            panel.ShownNames());
        Assert.Equal("Corner post 40x40", panel.Shown("Description"));
        Assert.Equal("CART-120", panel.Shown("Part Number"));
        // A property that is empty in the sample is shown as an empty string, not omitted.
        Assert.Equal(string.Empty, panel.Shown("Title"));
        // LoadedValues records which file the shown values were read from.
        Assert.Equal("Post.ipt", panel.Control.LoadedValues.TargetFileName);
    }

    [Fact]
    public void Edited_value_is_applied_to_the_document()
    {
        using var panel = new PanelHarness();
        HostDocument post = panel.Open("Post.ipt");

        panel.Edit("Description", "Corner post 40x40, anodised");
        panel.ClickApply();

        Assert.Equal("Corner post 40x40, anodised", post.PropertySets.ValueText(HostPropertySets.DesignTracking, "Description"));
        // Dirty shows that the write went through the document's property sets rather than only
        // into the editor.
        Assert.True(post.Dirty);
        // After Apply the panel re-reads the document, so the shown value comes back from the
        // property set.
        Assert.Equal("Corner post 40x40, anodised", panel.Shown("Description"));
    }

    [Fact]
    public void Missing_custom_property_is_created_on_apply()
    {
        using var panel = new PanelHarness();
        HostDocument handle = panel.Open("Handle.ipt");
        // Configure replaces the configuration while Handle.ipt stays open; Coating is a custom
        // property, so it belongs in the user-defined set.
        panel.Configure(new[] { PanelHarness.Text(1, "Description"), PanelHarness.Text(2, "Coating", custom: true) });
        // Precondition: Coating does not exist yet, so Apply has to create it rather than update
        // it.
        Assert.Null(((HostPropertySet)handle.PropertySets[HostPropertySets.UserDefined]).Find("Coating"));
        Assert.Equal(string.Empty, panel.Shown("Coating"));

        panel.Edit("Coating", "Zinc");
        panel.ClickApply();

        Assert.Equal("Zinc", handle.PropertySets.ValueText(HostPropertySets.UserDefined, "Coating"));
        Assert.Equal("Zinc", panel.Shown("Coating"));
    }

    [Fact]
    public void Multi_selection_shows_varies_and_applies_to_every_selected_document()
    {
        using var panel = new PanelHarness();
        var cart = (HostAssemblyDocument)panel.Open("Cart.iam");
        // Two occurrences with different documents are selected before the scope switches, so the
        // panel reads both at once.
        cart.SelectionSet.Select(cart.Definition.AllOccurrences.ItemByName("Post:1"));
        cart.SelectionSet.Select(cart.Definition.AllOccurrences.ItemByName("Handle:1"));
        // In this scope the panel targets the selected occurrences' documents instead of the
        // active assembly.
        panel.SelectScope(PropertyEditScope.SelectedComponent);

        // Post and Handle hold different Description and Part Number values, so both rows show the
        // varies text.
        Assert.Equal(Varies, panel.Shown("Description"));
        Assert.Equal(Varies, panel.Shown("Part Number"));
        // Title is empty in both documents, so it agrees and shows as empty.
        Assert.Equal(string.Empty, panel.Shown("Title"));

        panel.Edit("Title", "Cart part");
        panel.ClickApply();

        var post = (HostDocument)cart.Definition.AllOccurrences.ItemByName("Post:1").Definition.Document;
        var handle = (HostDocument)cart.Definition.AllOccurrences.ItemByName("Handle:1").Definition.Document;
        Assert.Equal("Cart part", post.PropertySets.ValueText(HostPropertySets.SummaryInformation, "Title"));
        Assert.Equal("Cart part", handle.PropertySets.ValueText(HostPropertySets.SummaryInformation, "Title"));
        // Only the edited row is written; rows left at the varies text keep each document's own
        // value.
        Assert.Equal("Corner post 40x40", post.PropertySets.ValueText(HostPropertySets.DesignTracking, "Description"));
        Assert.Equal("Push handle", handle.PropertySets.ValueText(HostPropertySets.DesignTracking, "Description"));
        // The assembly itself is not a target in this scope, so its Title is unchanged.
        Assert.Equal("Workshop cart", cart.PropertySets.ValueText(HostPropertySets.SummaryInformation, "Title"));
    }

    [Fact]
    public void Empty_mandatory_value_blocks_apply()
    {
        using var panel = new PanelHarness();
        HostDocument post = panel.Open("Post.ipt");
        panel.Configure(new[] { PanelHarness.Text(1, "Description", mandatory: true), PanelHarness.Text(2, "Title") });

        panel.Edit("Description", string.Empty);
        panel.Edit("Title", "Post");
        // Compliance is judged from the editors' contents before anything is written.
        Assert.True(panel.HasNonCompliantProperties());

        // No message box is expected here; if one appeared, the guard would record it as
        // unexpected and Check inside ClickApply would fail.
        panel.ClickApply(); // first attempt: the rows are highlighted
        // This second attempt runs inside WithModalHandler, so the message box is captured rather
        // than counted as unexpected.
        List<string> messages = panel.WithModalHandler(panel.ClickApply); // second: the message

        Assert.Contains(messages, message => message.Contains("Description") && message.Contains("mandatory"));
        Assert.Equal("Corner post 40x40", post.PropertySets.ValueText(HostPropertySets.DesignTracking, "Description"));
        // Title was valid, yet it is not written either: a blocked Apply writes no row at all.
        Assert.Equal(string.Empty, post.PropertySets.ValueText(HostPropertySets.SummaryInformation, "Title"));
    }

    [Fact]
    public void Properties_copied_from_one_document_are_pasted_into_another()
    {
        using var panel = new PanelHarness();
        panel.Open("Post.ipt");
        // Copy caches the active document's values in the manager, which turns on the paste
        // button.
        panel.ExecuteButton("PropertyCopyCmd");
        Assert.True(panel.Manager.HasCopyPasteCache);
        Assert.True(panel.AddInButton("PropertyPasteCmd").Enabled);

        HostDocument handle = panel.Open("Handle.ipt");
        Assert.Equal("Push handle", panel.Shown("Description"));
        // The paste dialog and the following report are each accepted by the guard, through the
        // AcceptButton or OK.
        List<string> dialogs = panel.WithModalHandler(() => panel.ExecuteButton("PropertyPasteCmd"));

        // Exactly two forms must appear; the message lists them if the count differs.
        Assert.True(dialogs.Count == 2, "the paste dialog, then the report: " + string.Join(" // ", dialogs));
        Assert.Equal("Corner post 40x40", handle.PropertySets.ValueText(HostPropertySets.DesignTracking, "Description"));
        Assert.Equal("CART-120", handle.PropertySets.ValueText(HostPropertySets.DesignTracking, "Part Number"));
        Assert.Equal("Corner post 40x40", panel.Shown("Description"));
    }

    // ---- The rules they rest on -----------------------------------------------------------------

    [Fact]
    public void Hide_rules_hide_a_row_by_property_value_or_document_sub_type()
    {
        using var panel = new PanelHarness();
        panel.Open("Post.ipt");
        PropertyPanelPropertyDefinition stock = PanelHarness.Text(2, "Stock Number");
        // Stock Number hides when the Part Number property equals CART-120, which is Post's value.
        stock.HideIfPropertyName = "Part Number";
        stock.HideIfValue = "CART-120";
        PropertyPanelPropertyDefinition vendor = PanelHarness.Text(3, "Vendor");
        // With no operator set, the row hides when the document sub-type matches the value.
        vendor.HideIfSourceType = "Special";
        vendor.HideIfValue = "Sheet metal";
        PropertyPanelPropertyDefinition designer = PanelHarness.Text(4, "Designer");
        designer.HideIfSourceType = "Special";
        // "Is not" inverts the rule, so Designer hides on every document that is not of that
        // sub-type.
        designer.HideIfOperator = "Is not";
        designer.HideIfValue = "Sheet metal";
        panel.Configure(new[] { PanelHarness.Text(1, "Description"), stock, vendor, designer });

        // On Post: Stock is hidden by the part number, Vendor is shown because Post is not of that
        // sub-type, and Designer is hidden.
        Assert.Equal(new[] { "Description", "Vendor" }, panel.ShownPropertyNames());

        panel.Open("Base Plate.ipt");
        // On Base Plate the result flips: Stock shows because the part number differs, Vendor
        // hides and Designer shows, so Base Plate has that sub-type.
        Assert.Equal(new[] { "Description", "Stock Number", "Designer" }, panel.ShownPropertyNames());
        Assert.Equal("A. Example", panel.Shown("Designer"));
    }

    [Fact]
    public void Number_typed_with_the_other_cultures_decimal_mark_is_written_as_that_number()
    {
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
        // In de-DE the comma is the decimal mark, so the "1.5" typed below uses the other
        // culture's mark; the test expects 1.5, not 15.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            using var panel = new PanelHarness();
            HostDocument post = panel.Open("Post.ipt");
            PropertyPanelPropertyDefinition factor = PanelHarness.Text(2, "Weight Factor", custom: true);
            // The Number type makes the panel write a double, which the assertion compares with
            // 1.5.
            factor.Type = PropertyPanelPropertyType.Number;
            panel.Configure(new[] { PanelHarness.Text(1, "Description"), factor });

            panel.Edit("Weight Factor", "1.5");
            panel.ClickApply();

            Assert.Equal(1.5, ((HostPropertySet)post.PropertySets[HostPropertySets.UserDefined]).Find("Weight Factor")!.Value);
        }
        finally
        {
            // CurrentCulture is thread-wide, so it is restored even when an assertion throws,
            // keeping later tests in their own culture.
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void Value_not_in_a_list_only_list_blocks_apply_until_a_listed_value_is_chosen()
    {
        using var panel = new PanelHarness();
        HostDocument post = panel.Open("Post.ipt");
        // ListOnly limits the row to Values; Post already holds "Anodised" for Finish, which is
        // not among them.
        var finishes = new PropertyPanelListDefinition { Id = 1, Name = "Finishes", ListOnly = true, Values = { "Painted", "Galvanised" } };
        PropertyPanelPropertyDefinition finish = PanelHarness.Text(2, "Finish", custom: true);
        finish.ListId = 1;
        panel.Configure(new[] { PanelHarness.Text(1, "Description"), finish }, new[] { finishes });
        Assert.Equal("Anodised", panel.Shown("Finish"));

        // Only Description is edited, yet the stored Finish value already makes the row
        // non-compliant.
        panel.Edit("Description", "Corner post");
        Assert.True(panel.HasNonCompliantProperties());
        panel.ClickApply();
        List<string> messages = panel.WithModalHandler(panel.ClickApply);
        Assert.Contains(messages, message => message.Contains("not in the allowed list"));
        // The blocked Apply left Description as it was, even though Description itself was valid.
        Assert.Equal("Corner post 40x40", post.PropertySets.ValueText(HostPropertySets.DesignTracking, "Description"));

        panel.Edit("Finish", "Galvanised");
        // Choosing a listed value clears the non-compliance, and the next Apply writes both rows.
        Assert.False(panel.HasNonCompliantProperties());
        panel.ClickApply();
        Assert.Equal("Galvanised", post.PropertySets.ValueText(HostPropertySets.UserDefined, "Finish"));
        Assert.Equal("Corner post", post.PropertySets.ValueText(HostPropertySets.DesignTracking, "Description"));
    }

    [Fact]
    public void Bom_structure_row_reads_and_writes_the_component_definition()
    {
        using var panel = new PanelHarness();
        var post = (HostPartDocument)panel.Open("Post.ipt");
        // The BOM row shows the structure's short name, here Normal.
        Assert.Equal("Normal", panel.Shown("¤ BOM Structure"));

        panel.Edit("¤ BOM Structure", "Purchased");
        panel.ClickApply();

        // The row's "Purchased" is written as kPurchasedBOMStructure on the part's component
        // definition.
        Assert.Equal(BOMStructureEnum.kPurchasedBOMStructure, post.Definition.BOMStructure);
        Assert.Equal("Purchased", panel.Shown("¤ BOM Structure"));
    }

    [Fact]
    public void Material_row_reads_and_writes_the_parts_material()
    {
        using var panel = new PanelHarness();
        var post = (HostPartDocument)panel.Open("Post.ipt");
        // The material row's value is the library and the material joined by "|".
        Assert.Equal("Stand-in Material Library|Aluminum 6061", panel.Shown("¤ Material Selector"));

        panel.SelectMaterial("Stand-in Material Library", "Steel");
        panel.ClickApply();

        Assert.Equal("Steel", post.ActiveMaterial.DisplayName);
        Assert.Equal("Stand-in Material Library|Steel", panel.Shown("¤ Material Selector"));
    }
}

/// <summary>
/// A stand-in session with the add-in started and its panel shown, reflection over the panel control's editors
/// (the rows are private; the test acts on them as the user would), and a guard that closes any modal form so
/// a test never hangs on one.
/// </summary>
internal sealed class PanelHarness : IDisposable
{
    /// <summary>
    /// Lets reflection reach the private fields, properties and methods of the control and its
    /// rows.
    /// </summary>
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public PanelHarness()
    {
        Session = new StandInSession();
        // The session activates the add-in by default, so AddIn is set; the manager is the one the
        // add-in itself created.
        Manager = (PropertyPanelManager)Field(Session.AddIn!, "m_propertyPanelManager")!;
        // A Forms timer raises Tick through the message loop, so it fires during DoEvents and
        // inside the loop of a modal form, which is where the form has to be closed.
        m_dialogGuard.Tick += CloseModalForms;
        m_dialogGuard.Start();
        // Without this handler, an exception in a window procedure would end the application
        // rather than fail the test.
        System.Windows.Forms.Application.ThreadException += OnThreadException;
    }

    /// <summary>
    /// Exceptions thrown in a window procedure (Mono calls Application.Exit, disposing every form, when
    /// nothing handles them): recorded, and the test fails on them.
    /// </summary>
    public List<Exception> ThreadExceptions { get; } = new();

    private void OnThreadException(object sender, System.Threading.ThreadExceptionEventArgs e) => ThreadExceptions.Add(e.Exception);

    public StandInSession Session { get; }

    public HostApplication Application => Session.Application;

    public PropertyPanelManager Manager { get; }

    /// <summary>
    /// The control is read from the manager on each access instead of being cached.
    /// </summary>
    public PropertyPanelControl Control => (PropertyPanelControl)Field(Manager, "m_panelControl")!;

    public HostDockableWindow Window => (HostDockableWindow)Application.UserInterfaceManager.DockableWindows["PropertyToolsPanel"];

    /// <summary>Opens (and activates) a sample, makes sure the panel is shown and refreshes it.</summary>
    public HostDocument Open(string fileName)
    {
        HostDocument document = Session.Open(fileName);
        ShowPanel();
        Refresh();
        Check();
        return document;
    }

    /// <summary>
    /// The add-in creates and shows the window when a document's environment activates (no saved layout);
    /// otherwise the ribbon's toggle button shows it.
    /// </summary>
    public void ShowPanel()
    {
        // The field is checked first, and the condition short-circuits, so Window is looked up
        // only once the manager has created one.
        bool exists = Field(Manager, "m_dockableWindow") != null;
        if (!exists || !Window.Visible)
        {
            // The ribbon's toggle command shows the panel, just as a user click does.
            Application.CommandManager.ControlDefinitions["PropertyTools:PropertyTools:TogglePropertyPanel"].Execute();
        }

        Assert.True(Window.Visible, "The panel's window is shown.");
    }

    public void Refresh()
    {
        // Requests a refresh without re-theming and without resetting the selection; DoEvents then
        // lets queued work finish before values are read.
        Manager.RequestRefresh(applyTheme: false, resetSelection: false);
        System.Windows.Forms.Application.DoEvents();
    }

    /// <summary>The values the control's editors show, by property name.</summary>
    public IReadOnlyList<PropertyPanelPropertyValue> ShownValues() => Control.CurrentDefinedPropertyValues;

    public IReadOnlyList<string> ShownNames() => ShownValues().Select(value => value.Name).ToList();

    /// <summary>The shown rows other than the special ones ("¤ ..."), which every configuration keeps.</summary>
    public IReadOnlyList<string> ShownPropertyNames() => ShownNames().Where(name => !name.StartsWith("¤", StringComparison.Ordinal)).ToList();

    /// <summary>
    /// Single throws when the name is missing or appears twice, so a test cannot read the wrong
    /// row.
    /// </summary>
    public string Shown(string name) => ShownValues().Single(value => value.Name == name).TextValue;

    /// <summary>The row objects of the control (private nested type), in display order.</summary>
    public IList Rows => (IList)Field(Control, "m_configuredPropertyRows")!;

    /// <summary>
    /// Each row exposes its PropertyPanelPropertyValue through a private Property, which is matched
    /// by Name.
    /// </summary>
    public object Row(string name) =>
        Rows.Cast<object>().Single(row => ((PropertyPanelPropertyValue)Property(row, "Property")!).Name == name);

    /// <summary>Types a value into the row's text box or combo box, as the user would.</summary>
    public void Edit(string name, string text)
    {
        object row = Row(name);
        // A text box is tried first, then a combo box; rows with neither, such as the material
        // row, throw.
        Control editor = (Control?)Property(row, "TextBox") ?? (Control?)Property(row, "ComboBox")
            ?? throw new InvalidOperationException($"Row {name} has no text editor.");
        editor.Text = text;
    }

    /// <summary>Clicks Apply: the control's Apply button handler (compliance check, then ApplyRequested).</summary>
    public void ClickApply()
    {
        // Calls the private handler directly with the control as sender, then pumps messages and
        // checks for errors it raised.
        Invoke(Control, "ApplyButton_Click", Control, EventArgs.Empty);
        System.Windows.Forms.Application.DoEvents();
        Check();
    }

    /// <summary>Switches the panel's scope on its scope toggle, as the user's click does.</summary>
    public void SelectScope(PropertyEditScope scope)
    {
        var toggle = (ThemedSegmentedToggle)Field(Control, "m_scopeToggle")!;
        // Index 0 is the active-document scope and 1 is the other; the assertion confirms the
        // control took the change.
        toggle.SetSelectedIndex(scope == PropertyEditScope.ActiveDocument ? 0 : 1, true);
        System.Windows.Forms.Application.DoEvents();
        Assert.Equal(scope, Control.SelectedScope);
    }

    /// <summary>Picks library and material in the material row's two combo boxes.</summary>
    public void SelectMaterial(string library, string material)
    {
        object row = Row("¤ Material Selector");
        var libraryBox = (ComboBox)Property(row, "MaterialLibraryComboBox")!;
        var materialBox = (ComboBox)Property(row, "MaterialComboBox")!;
        // The library is chosen first, then the material, in the order a user would pick them.
        libraryBox.SelectedIndex = IndexOf(libraryBox, library);
        materialBox.SelectedIndex = IndexOf(materialBox, material);
    }

    private static int IndexOf(ComboBox box, string text)
    {
        for (int i = 0; i < box.Items.Count; i++)
        {
            object item = box.Items[i];
            // Items wrapped in ComboListItem are matched on their DisplayText; other items on the
            // text the box would draw.
            string shown = item is ComboListItem listItem ? listItem.DisplayText : box.GetItemText(item);
            if (shown == text)
            {
                return i;
            }
        }

        // Fails loudly instead of returning -1, which would clear the selection.
        throw new InvalidOperationException($"{text} is not among {box.Items.Count} items.");
    }

    /// <summary>
    /// The private method's result comes back boxed and is unboxed here.
    /// </summary>
    public bool HasNonCompliantProperties() => (bool)Invoke(Control, "HasNonCompliantProperties")!;

    /// <summary>The add-in's button definition whose internal name ends so.</summary>
    public HostButtonDefinition AddInButton(string suffix) =>
        Application.CommandManager.ControlDefinitions.Cast<object>().OfType<HostButtonDefinition>()
            .Single(definition => definition.InternalName.EndsWith(":PropertyTools:" + suffix, StringComparison.Ordinal));

    public void ExecuteButton(string suffix)
    {
        // Execute runs the command's handler; DoEvents and Check then surface anything it posted
        // or threw.
        AddInButton(suffix).Execute();
        System.Windows.Forms.Application.DoEvents();
        Check();
    }

    /// <summary>
    /// Runs an action that may open modal forms (message boxes, dialogs): each one is accepted as the user's
    /// Enter would (its AcceptButton, else OK); returns their type, title and text.
    /// </summary>
    public List<string> WithModalHandler(Action action)
    {
        // While this list is set, the guard files every modal form here; the finally resets it so
        // later forms count as unexpected again.
        m_expectedDialogs = new List<string>();
        try
        {
            action();
            // The returned reference keeps the collected list after the field is cleared.
            return m_expectedDialogs;
        }
        finally
        {
            m_expectedDialogs = null;
        }
    }

    /// <summary>Modal forms nobody expected (closed all the same, so a test never hangs on one).</summary>
    public List<string> UnexpectedDialogs { get; } = new();

    /// <summary>
    /// Null outside WithModalHandler, which routes forms to UnexpectedDialogs.
    /// </summary>
    private List<string>? m_expectedDialogs;
    /// <summary>
    /// Remembers forms already answered, so a form that is still closing is not clicked again on
    /// the next tick.
    /// </summary>
    private readonly HashSet<Form> m_handledForms = new();
    /// <summary>
    /// Checks every 100 ms for open modal forms.
    /// </summary>
    private readonly System.Windows.Forms.Timer m_dialogGuard = new() { Interval = 100 };

    private void CloseModalForms(object? sender, EventArgs e)
    {
        // ToList copies the collection first, since accepting a form can change OpenForms while it
        // is being iterated.
        foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
        {
            // Skips forms that are not modal, not visible, or already handled; Add returns false
            // for a form it has seen.
            if (!form.Modal || !form.Visible || !m_handledForms.Add(form))
            {
                continue;
            }

            // The type, title and child text identify the form in assertions and failure messages.
            string description = form.GetType().Name + ": " + form.Text + ": " + AllText(form);
            (m_expectedDialogs ?? UnexpectedDialogs).Add(description);
            if (form.AcceptButton is IButtonControl accept)
            {
                accept.PerformClick();
            }
            else
            {
                // Setting DialogResult on a modal form closes it, as OK would.
                form.DialogResult = DialogResult.OK;
            }
        }
    }

    /// <summary>
    /// Joins the text of all child controls recursively, then adds the private msgbox_text field
    /// where the form type has one, since a message box may hold its text there.
    /// </summary>
    private static string AllText(Control control) =>
        string.Join(" | ", control.Controls.Cast<Control>().Select(child => (child.Text + " " + AllText(child)).Trim()).Where(t => t.Length > 0))
        + (control.GetType().GetField("msgbox_text", Instance)?.GetValue(control) as string ?? string.Empty);

    /// <summary>
    /// Stores these property definitions (and lists) in the session's configuration folder through the
    /// configuration store, then hands the saved configuration to the panel, as the configuration dialog does.
    /// </summary>
    public void Configure(IReadOnlyList<PropertyPanelPropertyDefinition>? definitions, IReadOnlyList<PropertyPanelListDefinition>? lists = null, IReadOnlyList<DocumentCategoryDefinition>? categories = null)
    {
        // The configuration is saved to disk first, so the panel receives exactly what the store
        // writes and reads.
        Manager.ApplyConfiguration(Store(Session.ConfigurationFolder, definitions, lists, categories));
        System.Windows.Forms.Application.DoEvents();
        Check();
    }

    /// <summary>Stores these document categories through the configuration store and hands them to the panel.</summary>
    public void ConfigureCategories(params DocumentCategoryDefinition[] categories) => Configure(null, null, categories);

    /// <summary>Saves through the configuration store; what is passed as null stays as stored.</summary>
    public static PropertyToolsConfigurationData Store(
        string folder,
        IReadOnlyList<PropertyPanelPropertyDefinition>? definitions = null,
        IReadOnlyList<PropertyPanelListDefinition>? lists = null,
        IReadOnlyList<DocumentCategoryDefinition>? categories = null)
    {
        // The current stored values are loaded so that every argument passed as null keeps its
        // saved value; title and tab name fall back to fixed defaults when unset.
        PropertyToolsConfigurationData c = PropertyToolsConfigurationStore.Load();
        return PropertyToolsConfigurationStore.Save(
            folder, c.PropertyPanelTitle ?? "Flow Properties", c.RibbonTabName ?? "Flow", c.AboutDialogLogoPath,
            c.LoggingEnabled, c.OtherColor, c.AssemblyColor, c.PartColor, c.DrawingColor, c.ShowDebugPropertyPanelGroups,
            c.AllowEditingReadOnlyFiles, c.RelaxMandatoryOnMultiSelect, c.RelaxMandatoryOnSingleComponent, c.MassUnit, c.MassPrecision,
            definitions ?? c.PropertyDefinitions, lists ?? c.ListDefinitions, categories ?? c.DocumentCategories, c.PropertyPanelGroups,
            c.ThicknessShowRay, c.ThicknessRayLengthMm, c.HoverShowThumbnail, c.HoverTooltipOpacityPercent);
    }

    /// <summary>
    /// Builds a text property definition whose SortOrder equals its id, so rows appear in id order.
    /// </summary>
    public static PropertyPanelPropertyDefinition Text(int id, string name, bool custom = false, bool mandatory = false) => new()
    {
        Id = id,
        Name = name,
        DisplayName = name,
        IsCustom = custom,
        IsMandatory = mandatory,
        Type = PropertyPanelPropertyType.Text,
        SortOrder = id,
    };

    /// <summary>
    /// Walks up the base types, because GetField with these flags does not return private fields
    /// declared on a base class.
    /// </summary>
    public static object? Field(object target, string name)
    {
        for (Type? type = target.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo? field = type.GetField(name, Instance);
            if (field != null)
            {
                return field.GetValue(target);
            }
        }

        // Throws a MissingFieldException naming the field instead of returning null, so an absent
        // field is not mistaken for a null value.
        throw new MissingFieldException(target.GetType().Name, name);
    }

    public static object? Property(object target, string name) =>
        target.GetType().GetProperty(name, Instance)!.GetValue(target);

    public static object? Invoke(object target, string name, params object?[] arguments) =>
        target.GetType().GetMethod(name, Instance)!.Invoke(target, arguments);

    /// <summary>Fails on an exception in a window procedure, a dialog nobody expected or a failed event handler.</summary>
    public void Check()
    {
        // Each failure message joins all the recorded items, so one failure shows every problem at
        // once.
        Assert.True(ThreadExceptions.Count == 0, "Exceptions in window procedures: " + string.Join(" // ", ThreadExceptions));
        Assert.True(UnexpectedDialogs.Count == 0, "Unexpected dialogs: " + string.Join(" // ", UnexpectedDialogs));
        Assert.True(Application.HandlerErrors.Count == 0, "Handler errors: " + string.Join(" // ", Application.HandlerErrors.Select(e => e.Handler + ": " + e.Exception)));
    }

    public void Dispose()
    {
        // Disposing the session deactivates the add-in first; the timer then stops, the handler is
        // removed, and a final Check catches errors raised during teardown.
        Session.Dispose();
        m_dialogGuard.Dispose();
        System.Windows.Forms.Application.ThreadException -= OnThreadException;
        Check();
    }
}
