/*
 * Drives the Hover and Thickness commands end to end on the opened Cart assembly. The constructor
 * saves a tooltip property group to the configuration store and then activates the add-in, opens
 * Cart.iam and turns on its structured BOM view. Each test executes a button definition and moves
 * the mouse over one face of an occurrence through MoveOver. It then reads the result back from
 * the visible ThemedTooltipForm windows, the document's highlight sets, the window status text and
 * the active interaction's preview graphics. Dispose presses Escape before deactivating the
 * add-in, so a running interaction ends before the window and session are disposed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Inventor;
using PropertyTools.Configuration;
using PropertyTools.Tests.StandIn;
using PropertyTools.Utilities;
using StandInHost;

namespace PropertyTools.Tests;

/// <summary>
/// Hover and Thickness run as the ribbon runs them (their button definitions executed) on the stand-in's Cart
/// assembly, with the mouse moved over the stand-in's graphics window at view points projected through its camera.
/// Without a licence both buttons stay disabled (the Freeware gate); the tests execute the definitions directly.
/// </summary>
public sealed class HoverThicknessTests : IDisposable
{
    /// <summary>
    /// Internal names of the two button definitions; Definition looks them up in the application's
    /// command definitions and Esc_EndsHoverAndThickness loops over both.
    /// </summary>
    private const string HoverCommand = "PropertyTools:PropertyTools:HoverCmd";
    private const string ThicknessCommand = "PropertyTools:PropertyTools:ThicknessCmd";

    /// <summary>
    /// activateAddIn is false because the constructor activates m_addIn itself, after the tooltip
    /// group has been stored.
    /// </summary>
    private readonly StandInSession m_session = new(activateAddIn: false);
    private readonly AddInServer m_addIn = new();
    private readonly HostAssemblyDocument m_cart;
    private readonly HostGraphicsWindow m_window;

    public HoverThicknessTests()
    {
        // Runs before Activate, so the saved group (id 77, named as both the hover and the
        // thickness group) is already in the store when the add-in starts.
        ConfigureTooltipGroup("Part Number", "Finish");
        m_addIn.Activate(new HostAddInSite(m_session.Application), true);
        m_cart = (HostAssemblyDocument)m_session.Open("Cart.iam");
        ((AssemblyDocument)m_cart).ComponentDefinition.BOM.StructuredViewEnabled = true;
        m_window = m_session.Application.GraphicsWindow;
    }

    public void Dispose()
    {
        // Escape comes first, so any command still running ends while the add-in is active;
        // Esc_EndsHoverAndThickness shows Escape releases the button and clears the tooltips and
        // highlights.
        m_window.PressEscape();
        m_addIn.Deactivate();
        m_window.Dispose();
        m_session.Dispose();
    }

    [Fact]
    public void Hover_OverAComponent_ShowsItsPropertiesAndQuantity_AndHighlightsAllItsInstances()
    {
        Execute(HoverCommand);
        // Post:2 is one of four Post instances, so the tooltip reads QTY 4 and all four are
        // highlighted, in the sorted order HighlightedNames returns.
        MoveOver("Post:2");

        // The quantity line comes first, then the group's properties in the order passed to
        // ConfigureTooltipGroup.
        Assert.Equal("QTY: 4\nPart Number: CART-120\nFinish: Anodised", TooltipTexts().Single());
        Assert.Equal(new[] { "Post:1", "Post:2", "Post:3", "Post:4" }, HighlightedNames());
        Assert.Equal("Flow Hover Active [Component Priority].", m_window.StatusText);
    }

    [Fact]
    public void Hover_InPartPriority_ShowsThePartsOnlyQuantity()
    {
        ((AssemblyDocument)m_cart).ComponentDefinition.BOM.PartsOnlyViewEnabled = true;
        // Part priority makes the hover pick the Wheel part inside the Wheel Set subassembly, so
        // the quantity comes as "Part QTY" rather than "QTY".
        m_cart.SelectionPriority = SelectionPriorityEnum.kPartSelectionPriority;
        Execute(HoverCommand);
        MoveOver("Wheel Set:1/Wheel:2", "-Y");

        Assert.Equal("Part QTY: 4\nPart Number: WH-125", TooltipTexts().Single());
    }

    [Fact]
    public void Hover_Click_PinsATooltip()
    {
        Execute(HoverCommand);
        Point2d overWheel = MoveOver("Wheel Set:1/Wheel:1", "-Y");
        // Clicking pins the current tooltip while the live one stays, so two forms show the same
        // text.
        m_window.ClickMouse(overWheel);

        Assert.Equal(2, TooltipTexts().Count);
        Assert.All(TooltipTexts(), text => Assert.Equal("QTY: 2\nPart Number: CART-200", text));
    }

    [Fact]
    public void Thickness_OverThePlatesFace_ShowsItsThicknessInTheDocumentsUnits_AndDrawsTheRay()
    {
        Execute(ThicknessCommand);
        MoveOver("Base Plate:1");

        // The plate reads 3.0 mm, and the first preview segment measures 0.3 in Inventor's
        // centimetre database units, which is the same 3 mm; the segment is drawn pure red.
        Assert.Equal("Thickness: 3.0 mm\nPart Number: CART-110\nFinish: Powder coated, RAL 5010", TooltipTexts().Single());
        (Vec3 from, Vec3 to, System.Drawing.Color color) = PreviewLines().First();
        Assert.Equal((0.3, System.Drawing.Color.FromArgb(255, 0, 0).ToArgb()), (Math.Round((to - from).Length, 6), color.ToArgb()));
    }

    [Fact]
    public void Thickness_Click_FreezesTheReading()
    {
        Execute(ThicknessCommand);
        Point2d overPlate = MoveOver("Base Plate:1");
        m_window.ClickMouse(overPlate);
        System.Threading.Thread.Sleep(120);
        // A move over another part after the click must leave the pinned plate reading and its ray
        // unchanged.
        MoveOver("Post:1");

        Assert.Equal("Flow Thickness Pinned. Left-click to resume or press Esc to exit.", m_window.StatusText);
        Assert.StartsWith("Thickness: 3.0 mm\n", TooltipTexts().Single());
        Assert.Equal(0.3, Math.Round(PreviewLines().Select(line => (line.To - line.From).Length).First(), 6));
    }

    [Fact]
    public void Esc_EndsHoverAndThickness()
    {
        // Both commands run in one test; the second pass starts from whatever state Escape left
        // after the first.
        foreach (string command in new[] { HoverCommand, ThicknessCommand })
        {
            Execute(command);
            MoveOver("Base Plate:1");
            Assert.Single(TooltipTexts());
            m_window.PressEscape();

            // After Escape the button is no longer pressed, no interaction is active, and no
            // tooltip or highlight remains.
            Assert.False(Definition(command).Pressed);
            Assert.Null(m_session.Application.Commands.ActiveInteraction);
            Assert.Empty(TooltipTexts());
            Assert.Empty(HighlightedNames());
        }
    }

    /// <summary>Runs the command as its ribbon button does, though the Freeware gate keeps the button disabled.</summary>
    private void Execute(string internalName)
    {
        HostButtonDefinition definition = Definition(internalName);
        // This assertion fails if the definition is enabled, so these tests pass only while the
        // button is in its disabled state.
        Assert.False(definition.Enabled);
        definition.Execute();
    }

    private HostButtonDefinition Definition(string internalName) =>
        (HostButtonDefinition)m_session.Application.Commands.Definitions[internalName];

    /// <summary>
    /// Moves the mouse over the middle of one side ("+Z": top, "-Y": front) of a component (path of occurrence names
    /// from the top), at the view point the camera projects it to; returns that view point.
    /// </summary>
    private Point2d MoveOver(string occurrencePath, string side = "+Z")
    {
        // Walks the path: the first name is looked up among all of Cart's occurrences, and each
        // later name is matched with Single among the previous occurrence's sub-occurrences. For
        // example, "Wheel Set:1/Wheel:2" finds Wheel Set:1 and then its child Wheel:2. A missing
        // or repeated name throws.
        ComponentOccurrence occurrence = occurrencePath.Split('/').Skip(1).Aggregate(
            m_cart.Definition.AllOccurrences.ItemByName(occurrencePath.Split('/')[0]),
            (parent, name) => parent.SubOccurrences.Cast<ComponentOccurrence>().Single(sub => sub.Name == name));
        Box box = ((HostOccurrence)occurrence).RangeBox;
        // Centre of the occurrence's range box on each axis.
        double[] middle = { (box.MinPoint.X + box.MaxPoint.X) / 2, (box.MinPoint.Y + box.MaxPoint.Y) / 2, (box.MinPoint.Z + box.MaxPoint.Z) / 2 };
        // side[1] picks the axis (X 0, Y 1, Z 2) and side[0] the sign. "-Y" replaces the centre's
        // Y with the box minimum, giving the middle of the front face. Any other letter gives
        // IndexOf -1 and an index error.
        int axis = "XYZ".IndexOf(side[1]);
        middle[axis] = side[0] == '+' ? new[] { box.MaxPoint.X, box.MaxPoint.Y, box.MaxPoint.Z }[axis] : new[] { box.MinPoint.X, box.MinPoint.Y, box.MinPoint.Z }[axis];
        // Projects the model point through the active view's camera into the view coordinates the
        // window's mouse methods take.
        Point2d viewPoint = m_session.Application.ActiveView.Camera.ModelToViewSpace(new HostPoint(middle[0], middle[1], middle[2]));
        // The test fails here if the window does not accept the move.
        Assert.True(m_window.MoveMouse(viewPoint));
        return viewPoint;
    }

    /// <summary>The texts of the tooltip forms on screen (the live one and pinned ones).</summary>
    private static List<string> TooltipTexts() =>
        System.Windows.Forms.Application.OpenForms.OfType<ThemedTooltipForm>().Where(form => form.Visible)
            .Select(form => (string)typeof(ThemedTooltipForm).GetField("m_text", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!)
            .ToList();

    /// <summary>
    /// Flattens every highlight set of Cart, naming occurrences by Name and other items by
    /// ToString, and sorts the names so assertions don't depend on highlight order.
    /// </summary>
    private List<string> HighlightedNames() =>
        m_cart.Highlights.Cast<HostHighlightSet>().SelectMany(set => set.Cast<object>())
            .Select(item => item is HostOccurrence occurrence ? occurrence.Name : item.ToString()!).OrderBy(name => name).ToList();

    /// <summary>
    /// The ! means this throws when no interaction is active, so it only works while a command is
    /// running; each line graphics is split into its segments.
    /// </summary>
    private List<(Vec3 From, Vec3 To, System.Drawing.Color Color)> PreviewLines() =>
        m_session.Application.Commands.ActiveInteraction!.Graphics.Preview.Cast<HostGraphicsNode>()
            .SelectMany(node => node.Cast<HostLineGraphics>()).SelectMany(line => line.Segments()).ToList();

    /// <summary>A property group holding these properties, chosen for both tooltips, saved as the configuration dialog saves it.</summary>
    private static void ConfigureTooltipGroup(params string[] propertyNames)
    {
        // Starts from the stored configuration so its folder, title, mass settings, lists and
        // categories are saved back unchanged.
        PropertyToolsConfigurationData current = PropertyToolsConfigurationStore.Load();
        List<PropertyPanelPropertyDefinition> definitions = current.PropertyDefinitions.ToList();
        var group = new PropertyPanelGroupDefinition { Id = 77, Name = "Tooltip" };
        foreach (string name in propertyNames)
        {
            // Reuses a definition with the same name, or else appends a custom one whose id is one
            // more than the current maximum (max 12 gives 13); Max throws if the list is empty.
            PropertyPanelPropertyDefinition? definition = definitions.FirstOrDefault(d => d.Name == name);
            if (definition is null)
            {
                definition = new PropertyPanelPropertyDefinition { Id = definitions.Max(d => d.Id) + 1, Name = name, DisplayName = name, IsCustom = true };
                definitions.Add(definition);
            }

            // The group lists property ids in parameter order, which is the order of the tooltip
            // lines.
            group.PropertyIds.Add(definition.Id);
        }

        // The panel groups are replaced by the single Tooltip group, and the ray is turned on with
        // a 30 mm length. Hover and thickness both point at group 77, and the four colours are
        // cleared.
        PropertyToolsConfigurationStore.Save(
            current.ConfigurationFolderPath, current.PropertyPanelTitle, PropertyToolsConfigurationStore.GetRibbonTabName(), null, false,
            otherColor: null, assemblyColor: null, partColor: null, drawingColor: null,
            showDebugPropertyPanelGroups: false, allowEditingReadOnlyFiles: false,
            relaxMandatoryOnMultiSelect: current.RelaxMandatoryOnMultiSelect, relaxMandatoryOnSingleComponent: current.RelaxMandatoryOnSingleComponent,
            massUnit: current.MassUnit, massPrecision: current.MassPrecision,
            propertyDefinitions: definitions, listDefinitions: current.ListDefinitions,
            documentCategories: current.DocumentCategories, propertyPanelGroups: new[] { group },
            thicknessShowRay: true, thicknessRayLengthMm: 30,
            hoverShowThumbnail: false, hoverTooltipOpacityPercent: 90,
            hoverPropertyGroup: "Tooltip", hoverPropertyGroupId: 77,
            thicknessPropertyGroup: "Tooltip", thicknessPropertyGroupId: 77);
    }
}
