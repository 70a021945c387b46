/*
 * Each test starts the add-in in a StandInSession, raises the host's Ready event through Start,
 * and then checks what the add-in visibly did. It checks the ribbon tabs and controls it
 * registered, the event handlers it attached and later removed, the property panel's target file
 * and values, and the dialogs its buttons open. Private add-in state, such as the panel manager,
 * the panel control and the performance counters, is read by reflection through Field, so the
 * tests depend on those field names. Refreshes and the dialog-closing timer only run while
 * WinForms messages are processed, so timing checks pump the loop with PumpUntil and PumpFor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Inventor;
using PropertyTools.Tests.StandIn;
using PropertyTools.UI;
using PropertyTools.Utilities;
using StandInHost;

namespace PropertyTools.Tests;

/// <summary>
/// The add-in's start, through AddInServer as the start program joins it to the stand-in host: Activate, the
/// host's events, the ribbon's buttons. Run under xvfb-run: the panel, the splash and the dialogs are real forms.
/// </summary>
public class AddInServerTests
{
    /// <summary>
    /// Both public and non-public instance members are included, so reflection can reach private
    /// fields such as the compiler-generated backing field of a field-like event.
    /// </summary>
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    [Fact]
    public void Activate_builds_the_ribbon_and_Deactivate_removes_its_handlers()
    {
        using var session = Start();

        // The same tab and panels must exist on each of the four ribbons; Single fails if the tab
        // is missing from a ribbon or was added to it twice.
        foreach (string ribbon in new[] { "ZeroDoc", "Part", "Assembly", "Drawing" })
        {
            HostRibbonTab tab = session.Application.UserInterface.AllRibbons.Find(ribbon)!.Tabs.Cast<HostRibbonTab>()
                .Single(t => t.InternalName == "PropertyTools:PropertyTools:Tab");
            List<HostRibbonPanel> panels = tab.Panels.Cast<HostRibbonPanel>().ToList();
            // Panel order is part of the expectation, so reordering or adding panels in the add-in
            // changes this assertion.
            Assert.Equal(new[] { "PropertyTools:PropertyTools:GeneralPanel", "PropertyTools:PropertyTools:PropertyPanel" },
                panels.Select(panel => panel.InternalName));
            Assert.Equal(new[] { "ConfigurationCmd", "AboutCmd", "DonateCmd" }, ControlNames(panels[0]));
            Assert.Equal(new[] { "TogglePropertyPanel", "PropertyCopyCmd", "PropertyPasteCmd", "HoverCmd", "ThicknessCmd" },
                ControlNames(panels[1]));
        }

        // After Activate every event of the three host event sources must have a subscriber; a
        // non-null delegate field means at least one handler is attached.
        Assert.All(HostEventFields(session.Application), field => Assert.NotNull(field.Value));

        session.AddIn!.Deactivate();

        // After Deactivate every event field must be null again, so each handler that was added
        // has been removed; any leftover event is named in the failure message.
        Assert.All(HostEventFields(session.Application), field => Assert.True(field.Value == null, field.Name + " still has a handler."));
        // Checked last, so any error raised during Deactivate also fails the test.
        Assert.Empty(session.Application.HandlerErrors);
    }

    [Fact]
    public void Opening_and_activating_a_document_refreshes_the_panel_with_its_properties()
    {
        using var session = Start();
        // Post.ipt is opened first and Handle.ipt second, so the panel follows Handle.ipt and only
        // moves back to Post.ipt when Post.ipt is activated; this shows that activation alone
        // triggers a refresh.
        HostDocument post = session.Open("Post.ipt");
        session.Open("Handle.ipt");
        // The refresh does not finish inside the open call, so messages are pumped for up to 8
        // seconds until the panel's loaded file name matches.
        Assert.True(PumpUntil(() => PanelTarget(session) == "Handle.ipt"), "The panel follows the opened document.");

        post.Activate();

        Assert.True(PumpUntil(() => PanelTarget(session) == "Post.ipt"), "The panel follows the activated document.");
        Assert.Equal("Corner post 40x40", Shown(session, "Description"));
        Assert.Equal("CART-120", Shown(session, "Part Number"));
        Assert.Empty(session.Application.HandlerErrors);
    }

    [Fact]
    public void Burst_of_changes_and_saves_gives_one_panel_refresh_after_the_quiet_period()
    {
        using var session = Start();
        HostDocument post = session.Open("Post.ipt");
        // Refreshes caused by opening the document settle first, so they are not counted in the
        // baseline.
        PumpFor(500);
        int refreshesBefore = Counter(session, "m_refreshRequestCount");

        // Four edits, with a save after the second and the fourth (i = 2 and i = 4). That gives
        // the 4 suppressed change refreshes and 2 suppressed save refreshes expected below.
        for (int i = 1; i <= 4; i++)
        {
            post.PropertySets.SetValue(HostPropertySets.DesignTracking, "Description", "Corner post, edit " + i);
            if (i % 2 == 0)
            {
                post.Save();
            }
        }

        // After a further second of pumping no refresh request may have been added yet: the add-in
        // holds the burst until its quiet period has passed.
        PumpFor(1000);
        Assert.Equal(refreshesBefore, Counter(session, "m_refreshRequestCount"));
        // Waits for exactly one deferred refresh, then pumps 2.5 seconds more to show that no
        // second one follows.
        Assert.True(PumpUntil(() => Counter(session, "m_deferredDocumentActivityRefreshCount") == 1), "The deferred refresh runs.");
        PumpFor(2500);

        // The six events fold into a single refresh request, and the panel shows the value from
        // the last edit.
        Assert.Equal(refreshesBefore + 1, Counter(session, "m_refreshRequestCount"));
        Assert.Equal(1, Counter(session, "m_deferredDocumentActivityRefreshCount"));
        Assert.Equal(2, Counter(session, "m_suppressedSaveRefreshCount"));
        Assert.Equal(4, Counter(session, "m_suppressedDocumentChangeRefreshCount"));
        Assert.Equal("Corner post, edit 4", Shown(session, "Description"));
    }

    [Fact]
    public void About_button_opens_the_About_dialog()
    {
        using var session = Start();

        // Under Mono the RichTextBox holding the About markdown throws while it lays out its text (Mono's
        // TextBoxBase); the dialog still opens with the version and licence, so UI exceptions are not asserted here.
        (Type type, string title, _) = ExecuteAndCloseDialog(session, "PropertyTools:PropertyTools:AboutCmd");

        Assert.Equal(typeof(AboutDialog), type);
        Assert.Equal("About Flow", title);
    }

    [Fact]
    public void Donation_button_opens_the_donation_dialog()
    {
        using var session = Start();

        (_, string title, List<Exception> errors) = ExecuteAndCloseDialog(session, "PropertyTools:PropertyTools:DonateCmd");

        // The donation dialog is identified by its title alone, and unlike the About dialog, no UI
        // exception may escape it.
        Assert.Equal("Support Flow", title);
        Assert.Empty(errors);
    }

    [Fact]
    public void Configuration_button_opens_the_configuration_dialog()
    {
        using var session = Start();
        // The configuration dialog is exercised with a part document active.
        session.Open("Post.ipt");

        (Type type, _, List<Exception> errors) = ExecuteAndCloseDialog(session, "PropertyTools:PropertyTools:ConfigurationCmd");

        Assert.Equal(typeof(ConfigurationDialog), type);
        Assert.Empty(errors);
        Assert.Empty(session.Application.HandlerErrors);
    }

    [Fact]
    public void In_Freeware_Hover_and_Thickness_are_disabled()
    {
        using var session = Start();
        // The tests run without a licence, so the working state must be Freeware; the disabled
        // checks below rest on this.
        Assert.Equal(AddonWorkingState.Freeware, LicenseHelper.CurrentWorkingState);

        // An assembly, a part and a drawing are opened in turn, so button states are checked in
        // each of the three document kinds.
        foreach (string document in new[] { "Cart.iam", "Post.ipt", "Cart.idw" })
        {
            session.Open(document);
            // A short pump lets the add-in react to the new document before the button states are
            // read.
            PumpFor(100);
            Assert.False(Definition(session, "PropertyTools:PropertyTools:HoverCmd").Enabled, "Hover in " + document);
            Assert.False(Definition(session, "PropertyTools:PropertyTools:ThicknessCmd").Enabled, "Thickness in " + document);
            // About stays enabled, which shows that only the licensed commands are switched off,
            // not the whole ribbon.
            Assert.True(Definition(session, "PropertyTools:PropertyTools:AboutCmd").Enabled);
        }
    }

    // ---- Helpers ----------------------------------------------------------------------------------

    /// <summary>The add-in activated on the stand-in, then OnReady as the start program raises it (closes the splash).</summary>
    private static StandInSession Start()
    {
        // Constructing the session activates the add-in. Ready is then raised with both timings,
        // before and after, in the order the host uses.
        var session = new StandInSession();
        session.Application.Events.RaiseReady(EventTimingEnum.kBefore);
        session.Application.Events.RaiseReady(EventTimingEnum.kAfter);
        return session;
    }

    /// <summary>
    /// Keeps only the text after the last colon, so "PropertyTools:PropertyTools:AboutCmd" compares
    /// as "AboutCmd".
    /// </summary>
    private static IEnumerable<string> ControlNames(HostRibbonPanel panel) =>
        panel.Controls.Cast<HostCommandControl>().Select(control => control.InternalName.Substring(control.InternalName.LastIndexOf(':') + 1));

    /// <summary>Every event of the host's application, user-interface and user-input event sources.</summary>
    private static IEnumerable<(string Name, Delegate? Value)> HostEventFields(HostApplication application) =>
        new object[] { application.Events, application.UserInterface.Events, application.Commands.InputEvents }
            .SelectMany(source => source.GetType().GetEvents().Select(e =>
                (source.GetType().Name + "." + e.Name, (Delegate?)source.GetType().GetField(e.Name, Instance)!.GetValue(source))));

    /// <summary>
    /// The cast fails if the control definition under that name is not a HostButtonDefinition.
    /// </summary>
    private static HostButtonDefinition Definition(StandInSession session, string internalName) =>
        (HostButtonDefinition)session.Application.CommandManager.ControlDefinitions[internalName];

    private static PropertyPanelControl? Panel(StandInSession session)
    {
        // The manager field stays null until the add-in creates the panel. Panel then returns null
        // rather than throwing, which lets PumpUntil keep polling.
        object? manager = Field(session.AddIn!, "m_propertyPanelManager");
        return manager == null ? null : (PropertyPanelControl?)Field(manager, "m_panelControl");
    }

    /// <summary>
    /// Null-conditional at each step, so the result is null while the panel or its loaded values do
    /// not exist yet.
    /// </summary>
    private static string? PanelTarget(StandInSession session) => Panel(session)?.LoadedValues?.TargetFileName;

    /// <summary>
    /// Single throws if the property is missing from the panel or listed twice.
    /// </summary>
    private static string Shown(StandInSession session, string name) =>
        Panel(session)!.CurrentDefinedPropertyValues.Single(value => value.Name == name).TextValue;

    /// <summary>A counter of the add-in's performance record (refresh requests, deferred refreshes, folded events).</summary>
    private static int Counter(StandInSession session, string name) =>
        (int)Field(Field(session.AddIn!, "m_performanceInvestigationState")!, name)!;

    /// <summary>
    /// Looks only at the owner's own type, not its base types, unlike
    /// ConfigurationDialogHarness.Field; a misspelt name fails through the null-forgiving GetField
    /// result.
    /// </summary>
    private static object? Field(object owner, string name) => owner.GetType().GetField(name, Instance)!.GetValue(owner);

    /// <summary>
    /// The condition is checked before each pump, so one that already holds returns true at once.
    /// Otherwise it pumps messages and sleeps 20 ms per round until the condition holds or the
    /// deadline passes, then returns false.
    /// </summary>
    private static bool PumpUntil(Func<bool> condition, int timeoutMs = 8000)
    {
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                return false;
            }

            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(20);
        }

        return true;
    }

    /// <summary>
    /// The condition never holds, so PumpUntil pumps for the full time given; its false result is
    /// ignored.
    /// </summary>
    private static void PumpFor(int milliseconds) => PumpUntil(() => false, milliseconds);

    /// <summary>
    /// Runs a button's command, which shows a modal dialog: a timer finds the dialog among the open forms, keeps
    /// it, and closes it (Cancel). Exceptions escaping the dialog's message handling are collected.
    /// </summary>
    private static (Type Type, string Title, List<Exception> Errors) ExecuteAndCloseDialog(StandInSession session, string internalName)
    {
        (Type, string)? seen = null;
        var errors = new List<Exception>();
        // Application.ThreadException receives exceptions that escape UI message handlers; they
        // are collected so each caller can decide whether to assert on them.
        ThreadExceptionEventHandler onError = (_, e) => errors.Add(e.Exception);
        // A WinForms timer ticks on the UI thread inside the modal dialog's own message loop,
        // which is the only loop running while Execute blocks.
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            // Takes the first form that is both modal and visible.
            Form? dialog = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal && form.Visible);
            if (dialog != null)
            {
                // Only the first dialog seen is recorded; later ticks cannot overwrite it.
                seen ??= (dialog.GetType(), dialog.Text);
                // Setting DialogResult on a modal form ends its ShowDialog loop, so Execute
                // returns.
                dialog.DialogResult = DialogResult.Cancel;
            }
        };
        System.Windows.Forms.Application.ThreadException += onError;
        try
        {
            timer.Start();
            Definition(session, internalName).Execute();
        }
        finally
        {
            // Stopped and unsubscribed in finally, so a throwing command does not leave the timer
            // or the handler active for later tests.
            timer.Stop();
            System.Windows.Forms.Application.ThreadException -= onError;
        }

        // seen stays null when Execute returned without a modal dialog ever becoming visible.
        Assert.True(seen != null, internalName + " showed no modal dialog.");
        Assert.Empty(session.Application.HandlerErrors);
        return (seen!.Value.Item1, seen.Value.Item2, errors);
    }
}
