/*
 * Runs the Tools module's jobs against StandInHost documents copied from the samples and checks
 * the resulting model. A test opens a document, usually preselects an occurrence, loads the module
 * through VerifiedModule.Load, then executes a button by its internal name from
 * CommandManager.ControlDefinitions. User input is scripted on the host: PickHandler answers
 * component picks, FileDialogHandler answers save dialogs, and the transaction manager's EndCheck
 * can make a transaction end fail. FormDriver presses buttons on modal forms and records any form
 * a test did not expect. The assertions then read back occurrences, constraints, joints,
 * parameters and transaction states.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Inventor;
using PropertyTools.Modules;
using PropertyTools.Tests.StandIn;
using StandInHost;
using ToolsModule;

namespace PropertyTools.Tests;

/// <summary>
/// The Tools module on the host stand-in, loaded as ModuleLoader loads a verified module; every job runs through
/// its button's ButtonDefinition, on a copy of the Cart sample.
/// </summary>
public sealed class ToolsModuleTests : IDisposable
{
    /// <summary>
    /// No AddInServer is activated, so the module is reached only through VerifiedModule, and saves
    /// reach it only through ForwardSavesToModules.
    /// </summary>
    private readonly StandInSession m_session = new(activateAddIn: false);
    /// <summary>
    /// The module is disposed before the session, while the host application and the sample copies
    /// still exist.
    /// </summary>
    private readonly ToolsPropertyToolsModule m_module = new();
    /// <summary>
    /// This is null until Load runs; ForwardSavesToModules and the button-order test both depend on
    /// it being set.
    /// </summary>
    private ModuleLoader? m_loader;

    public void Dispose()
    {
        m_module.Dispose();
        m_session.Dispose();
    }

    private HostApplication App => m_session.Application;

    private HostAssemblyDocument OpenCart() => (HostAssemblyDocument)m_session.Open("Cart.iam");

    private void Load() => m_loader = VerifiedModule.Load(App, m_module, m_session.SamplesFolder);

    /// <summary>Runs a button's command; any form the command leaves open or shows unasked fails the test.</summary>
    private void Run(string buttonName, FormDriver? driver = null)
    {
        using FormDriver forms = driver ?? new FormDriver();
        // Execute returns once the command finishes; any modal form it shows meanwhile is handled
        // by the driver's timer. The using declaration stops that timer after the assertion.
        App.CommandManager.ControlDefinitions[buttonName].Execute();
        Assert.Empty(forms.Unexpected);
    }

    private static HostOccurrence Occurrence(HostAssemblyDocument assembly, string name) =>
        (HostOccurrence)assembly.Definition.AllOccurrences.ItemByName(name);

    /// <summary>
    /// This gives the file an occurrence now points at, which the replace and copy jobs change.
    /// </summary>
    private static string FileOf(ComponentOccurrence occurrence) => Path.GetFileName(((Document)occurrence.Definition.Document).FullFileName);

    private static void Preselect(HostAssemblyDocument assembly, string name)
    {
        // Clearing first leaves the named occurrence as the only selected item, so a job that
        // reads the preselection sees just that occurrence.
        assembly.SelectionSet.Clear();
        assembly.SelectionSet.Select(Occurrence(assembly, name));
    }

    private void SaveConfiguration(Action<ToolsModuleConfiguration> change)
    {
        var configuration = new ToolsModuleConfiguration();
        change(configuration);
        using FileStream stream = File.Create(Path.Combine(m_session.ConfigurationFolder, "Flow_Tools.xml"));
        new XmlSerializer(typeof(ToolsModuleConfiguration)).Serialize(stream, configuration);
    }

    /// <summary>Saves reach the modules as AddInServer.OnSaveDocument hands them on (before the save).</summary>
    private void ForwardSavesToModules()
    {
        // Only the before-save timing is forwarded, so a job can change the document before it is
        // written. The code kEventNotHandled lets the save go ahead. m_loader must already be set
        // by Load.
        App.Events.OnSaveDocument += (_Document document, EventTimingEnum timing, NameValueMap context, out HandlingCodeEnum code) =>
        {
            code = HandlingCodeEnum.kEventNotHandled;
            if (timing == EventTimingEnum.kBefore)
            {
                m_loader!.RaiseDocumentSaving(document);
            }
        };
    }

    /// <summary>
    /// A part keeps its parameters on the component definition, while an assembly uses
    /// AllParameters. Any other document type fails the cast.
    /// </summary>
    private static double Parameter(Document document, string name) =>
        document is PartDocument part
            ? ((HostParameters)part.ComponentDefinition.Parameters)[name].Value
            : ((HostAssemblyDocument)document).Definition.AllParameters[name].Value;

    // ---- the jobs ----

    [Fact]
    public void ReplaceWithSelected_ReplacesEveryInstanceOfThePickedTarget()
    {
        HostAssemblyDocument cart = OpenCart();
        Load();
        // The first pick answers the target prompt with Post:2, and the second answers the source
        // prompt with Handle:1. Any later prompt gets null.
        var picks = new Queue<string>(new[] { "Post:2", "Handle:1" });
        var prompts = new List<string>();
        App.Commands.PickHandler = (filter, prompt) =>
        {
            prompts.Add(prompt);
            return picks.Count > 0 ? Occurrence(cart, picks.Dequeue()) : null;
        };
        // All four Post instances are captured before the job runs, so each one can be checked
        // after the replacement.
        HostOccurrence[] posts = Enumerable.Range(1, 4).Select(n => Occurrence(cart, "Post:" + n)).ToArray();

        // The dialog picks the target as it opens; the driver picks the source, ticks "Replace all occurrences",
        // presses Replace and confirms.
        var driver = new FormDriver(form =>
        {
            switch (form.GetType().Name)
            {
                // While the source box is still empty, the driver presses the pick button. When
                // the dialog comes back with a source, the next case applies. The guarded case has
                // to stay above the unguarded one.
                case "ReplaceWithSelectedDialog" when FormDriver.Find<TextBox>(form, t => t.AccessibleName == "Source file").Text.Length == 0:
                    return FormDriver.Find<Button>(form, b => b.AccessibleName == "Pick source component");
                case "ReplaceWithSelectedDialog":
                    FormDriver.Find<CheckBox>(form, c => c.AccessibleName == "Replace all occurrences").Checked = true;
                    return FormDriver.Find<Button>(form, b => b.AccessibleName == "Replace selected");
                case "ReplaceConfirmationDialog":
                    return FormDriver.Find<Button>(form, b => b.Text == "OK");
                default:
                    return null;
            }
        });

        Run("Tools:ReplaceWithSelected", driver);

        // Exactly two prompts means one for the target when the dialog opens and one for the
        // source.
        Assert.Equal(2, prompts.Count);
        Assert.All(posts, post => Assert.Equal("Handle.ipt", FileOf(post)));
        // No occurrence at any depth of Cart may still use Post.ipt.
        Assert.DoesNotContain(Occurrences(cart), o => o.Definition.Document is HostDocument d && d.DisplayName == "Post.ipt");
        // The whole replacement runs in one named transaction, and that transaction must end
        // rather than abort.
        Assert.Equal("Ended", App.Transactions().Transactions.Single(t => t.DisplayName == "Replace with selected").State);
    }

    [Fact]
    public void CreateIndependent_WritesTheCopyReplacesTheInstanceAndRelinksTheDrawingCopy()
    {
        HostAssemblyDocument cart = OpenCart();
        Preselect(cart, "Post:1");
        Load();
        // The dialog handler returns this path as the user's choice and records the name the job
        // suggested.
        string copyPath = Path.Combine(m_session.SamplesFolder, "Post Copy.ipt");
        string? suggested = null;
        App.FileDialogHandler = dialog =>
        {
            suggested = dialog.FileName;
            return copyPath;
        };
        HostOccurrence post1 = Occurrence(cart, "Post:1");

        Run("Tools:CreateIndependent");

        // The suggested name is the original name with an underscore added, in the same folder:
        // Post.ipt becomes Post_.ipt.
        Assert.Equal(Path.Combine(m_session.SamplesFolder, "Post_.ipt"), suggested);
        Assert.True(File.Exists(copyPath));
        Assert.Equal(copyPath, ((Document)post1.Definition.Document).FullFileName);
        // Only the preselected Post:1 is relinked; the other three instances keep Post.ipt.
        Assert.All(new[] { "Post:2", "Post:3", "Post:4" }, name => Assert.Equal("Post.ipt", FileOf(Occurrence(cart, name))));

        // The drawing copy is named after the new part. Its first view refers to Post Copy.ipt in
        // memory and in the file, while the Base Plate view is unchanged.
        string drawingCopy = Path.Combine(m_session.SamplesFolder, "Post Copy.idw");
        Assert.True(File.Exists(drawingCopy));
        var drawing = (HostDrawingDocument)App.Documents.Find(drawingCopy)!;
        Assert.Equal(new[] { "Post Copy.ipt", "Base Plate.ipt" },
            drawing.AllSheets.Cast<HostSheet>().SelectMany(s => s.Views.Cast<HostDrawingView>()).Select(v => v.Model.DisplayName).ToArray());
        Assert.Contains("file=\"Post Copy.ipt\"", File.ReadAllText(drawingCopy));
    }

    [Fact]
    public void CreateIndependent_RefusesAComponentInASubassemblyThatSharesATopLevelName()
    {
        HostAssemblyDocument cart = OpenCart();
        // Adding the nested wheel's definition at the top level creates a second occurrence also
        // named Wheel:1, and the assertion confirms this name clash is in place.
        ComponentOccurrence nestedWheel = Occurrence(cart, "Wheel Set:1").SubOccurrences.Cast<ComponentOccurrence>().First(o => o.Name == "Wheel:1");
        Assert.Equal("Wheel:1", cart.Definition.Occurrences.AddByComponentDefinition(nestedWheel.Definition, new HostMatrix()).Name);
        cart.SelectionSet.Clear();
        cart.SelectionSet.Select(nestedWheel);
        Load();
        var prompts = new List<string>();
        App.Commands.PickHandler = (filter, prompt) =>
        {
            prompts.Add(prompt);
            return null;
        };
        // The job must refuse before reaching the save dialog; a dialog call throws and fails the
        // test.
        App.FileDialogHandler = dialog => throw new InvalidOperationException("No copy is asked for.");

        Run("Tools:CreateIndependent");

        // The job turns down the nested preselection and prompts once. The null pick ends the
        // command with the wheel still on Wheel.ipt.
        Assert.Equal(new[] { "Select the component to make independent" }, prompts);
        Assert.Equal("Wheel.ipt", FileOf(nestedWheel));
    }

    [Fact]
    public void CopyWithMates_AddsAnOccurrenceWithItsConstraintsRemade()
    {
        HostAssemblyDocument cart = OpenCart();
        Preselect(cart, "Post:1");
        Load();
        int occurrencesBefore = Occurrences(cart).Count;
        List<HostAssemblyConstraint> before = Constraints(cart);

        Run("Tools:CopyWithMates");

        Assert.Equal(occurrencesBefore + 1, Occurrences(cart).Count);
        // The copy is the last occurrence and is left selected; SelectionSet is read from index 1.
        HostOccurrence copy = Occurrences(cart).Last();
        Assert.Equal("Post.ipt", FileOf(copy));
        Assert.Same(copy, cart.SelectionSet[1]);
        // Except compares constraint references, so the result holds only the constraints made by
        // the job.
        List<HostAssemblyConstraint> added = Constraints(cart).Except(before).ToList();
        // The four remade constraints come in this order. The first three tie the copy to Base
        // Plate:1, and the Angle constraint has no second occurrence.
        Assert.Equal(new[] { "Mate", "Flush", "Flush", "Angle" }, added.Select(c => c.Kind).ToArray());
        Assert.All(added, c => Assert.Same(copy, c.OccurrenceOne));
        Assert.Equal(new[] { "Base Plate:1", "Base Plate:1", "Base Plate:1", null },
            added.Select(c => c.OccurrenceTwo?.Name).ToArray());
        Assert.Equal(new[] { "0 mm", "10 mm", "10 mm", "0 deg" }, added.Select(c => ((Inventor.Parameter)ValueOf(c)).Expression).ToArray());
        // These are the names of the copy's faces used by the Mate and the two Flush constraints.
        Assert.Equal(new[] { "-Z", "-X", "-Y" }, added.Take(3).Select(c => ((HostFaceProxy)c.EntityOne).Native.Name).ToArray());
        Assert.All(added, c => Assert.False(c.Suppressed));
        Assert.Equal(before.Count + 4, cart.Definition.AllConstraints.Count);
        // The joint count stays at one, so copying Post:1 adds constraints but no joint.
        Assert.Equal(1, cart.Definition.AllJoints.Count);
    }

    [Fact]
    public void CopyWithMates_RemakesTheJointsOfTheCopiedComponent()
    {
        HostAssemblyDocument cart = OpenCart();
        Preselect(cart, "Handle:1");
        Load();

        Run("Tools:CopyWithMates");

        HostOccurrence copy = Occurrences(cart).Last();
        Assert.Equal("Handle.ipt", FileOf(copy));
        // Index 2 is read as the joint added for the copy. Like the original Handle joint, it
        // pairs with Post:3 and keeps a 0 mm gap.
        var joint = (HostAssemblyJoint)cart.Definition.AllJoints[2];
        Assert.Equal((copy.Name, "Post:3"), (joint.OccurrenceOne.Name, joint.OccurrenceTwo.Name));
        Assert.Equal("0 mm", joint.Definition.Gap);
    }

    [Fact]
    public void AutoSize_WritesTheExtentsAndWritesThemAgainOnSave()
    {
        var post = (HostPartDocument)m_session.Open("Post.ipt");
        Load();
        ForwardSavesToModules();

        Run("Tools:AutoSize");

        // The Post sample's box of 4, 4 and 50 is written to the three AutoSize parameters.
        Assert.Equal((4.0, 4.0, 50.0), (Parameter(post, "AutoSizeX"), Parameter(post, "AutoSizeY"), Parameter(post, "AutoSizeZ")));
        Assert.True((bool)post.PropertySets["Inventor User Defined Properties"]["AutoSizeActivated"].Value);

        // The box is resized before saving. The forwarded before-save event measures again, so 4,
        // 6 and 60 appear in memory and in the saved file.
        post.Definition.BoxSize = new HostVector(4, 6, 60);
        post.Save();

        Assert.Equal((4.0, 6.0, 60.0), (Parameter(post, "AutoSizeX"), Parameter(post, "AutoSizeY"), Parameter(post, "AutoSizeZ")));
        Assert.Contains("AutoSizeZ", File.ReadAllText(post.FullFileName));
    }

    // ---- the rules they rest on ----

    [Fact]
    public void CopyWithMates_AFailedFirstPassIsUndoneAndTheRetryLeavesOneCopy()
    {
        HostAssemblyDocument cart = OpenCart();
        Preselect(cart, "Post:1");
        Load();
        int occurrencesBefore = Occurrences(cart).Count;
        int constraintsBefore = cart.Definition.AllConstraints.Count;
        HostTransactionManager transactions = App.Transactions();
        int passes = 0;
        // Only the first transaction end fails, because passes becomes 1 there. Every later end
        // gets null and succeeds.
        transactions.EndCheck = transaction =>
            ++passes == 1 ? new System.Runtime.InteropServices.COMException("The model could not be recomputed.") : null;

        Run("Tools:CopyWithMates");

        // One added occurrence and four added constraints mean the failed first pass left nothing
        // behind.
        Assert.Equal(occurrencesBefore + 1, Occurrences(cart).Count);
        Assert.Equal(constraintsBefore + 4, cart.Definition.AllConstraints.Count);
        // DeferUpdate must be false again after the retried copy.
        Assert.False(App.AssemblyOptions.DeferUpdate);
        List<HostTransaction> copyPasses = transactions.Transactions;
        Assert.Equal(new[] { "Aborted", "Ended" }, copyPasses.Select(t => t.State).ToArray());
        // The aborted pass undid five steps, including adding Post:5. Five matches the one
        // occurrence plus the four constraints a successful pass adds.
        Assert.Contains("add Post:5", copyPasses[0].Undone);
        Assert.Equal(5, copyPasses[0].Undone.Count);
    }

    [Fact]
    public void CopyWithMates_APassThatFailsInTheCallersTransactionLeavesItOneCopyToAbort()
    {
        HostAssemblyDocument cart = OpenCart();
        int occurrencesBefore = Occurrences(cart).Count;
        int constraintsBefore = cart.Definition.AllConstraints.Count;
        // The caller's own transaction is open and passed to the service, which is called directly
        // by reflection because it is non-public.
        Transaction transaction = App.TransactionManager.StartTransaction(cart, "Caller's edit");
        // A pass fails partway: its log throws once the constraints are remade.
        Action<string> log = message =>
        {
            if (message.StartsWith("CopyWithMates: recreated ", StringComparison.Ordinal))
                throw new System.Runtime.InteropServices.COMException("The model could not be recomputed.");
        };
        System.Reflection.MethodInfo copyWithMates = typeof(ToolsPropertyToolsModule).Assembly
            .GetType("ToolsModule.CopyWithMatesService")!.GetMethod("CopyWithMates", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;

        // Invoke wraps the log's exception in a TargetInvocationException, so the inner exception
        // is checked below.
        var error = Assert.Throws<System.Reflection.TargetInvocationException>(() => copyWithMates.Invoke(null,
            new object[] { cart, Occurrence(cart, "Post:1"), new ToolsModuleConfiguration().CopyWithMates, log, transaction }));

        Assert.IsType<System.Runtime.InteropServices.COMException>(error.InnerException);
        // Inside the caller's transaction the failed pass leaves its copy in place. The caller's
        // Abort then removes the copy and its constraints.
        Assert.Equal(occurrencesBefore + 1, Occurrences(cart).Count);
        transaction.Abort();
        Assert.Equal(occurrencesBefore, Occurrences(cart).Count);
        Assert.Equal(constraintsBefore, cart.Definition.AllConstraints.Count);
    }

    [Fact]
    public void CopyWithMates_WhenNothingCanBeAddedTheAssemblyStaysAsItWas()
    {
        HostAssemblyDocument cart = OpenCart();
        Preselect(cart, "Post:1");
        Load();
        List<HostOccurrence> occurrencesBefore = Occurrences(cart);
        int constraintsBefore = cart.Definition.AllConstraints.Count;
        // Every transaction end fails, so no pass can succeed.
        App.Transactions().EndCheck = _ => new System.Runtime.InteropServices.COMException("The model could not be recomputed.");
        var errors = new List<string>();

        // The driver accepts any form, records its title and presses OK. Exactly one error box
        // titled "Copy with mates" is expected.
        Run("Tools:CopyWithMates", new FormDriver(form =>
        {
            errors.Add(form.Text);
            return FormDriver.Find<Button>(form, b => b.Text == "OK");
        }));

        Assert.Equal(new[] { "Copy with mates" }, errors.ToArray());
        // The list equality compares the same occurrence references, in the same order, as before
        // the command.
        Assert.Equal(occurrencesBefore, Occurrences(cart));
        Assert.Equal(constraintsBefore, cart.Definition.AllConstraints.Count);
        Assert.All(App.Transactions().Transactions, t => Assert.Equal("Aborted", t.State));
    }

    [Theory]
    [InlineData(AutoSizeUpdateOnSaveMode.Never, true, false)]
    [InlineData(AutoSizeUpdateOnSaveMode.OnDirtySaveOnly, false, false)]
    [InlineData(AutoSizeUpdateOnSaveMode.OnDirtySaveOnly, true, true)]
    [InlineData(AutoSizeUpdateOnSaveMode.OnEverySave, false, true)]
    public void AutoSizeOnSave_FollowsUpdateOnSaveMode(AutoSizeUpdateOnSaveMode mode, bool changed, bool updated)
    {
        // The configuration file is written before the document is opened and the module is
        // loaded.
        SaveConfiguration(c => c.AutoSize.UpdateOnSaveMode = mode);
        var post = (HostPartDocument)m_session.Open("Post.ipt");
        Load();
        ForwardSavesToModules();
        Run("Tools:AutoSize");

        // The box's Z grows from 50 to 60, and Dirty sets whether the document counts as changed.
        // Never with a change keeps 50, OnDirtySaveOnly keeps 50 when unchanged and gives 60 when
        // changed, and OnEverySave gives 60 even when unchanged.
        post.Definition.BoxSize = new HostVector(4, 4, 60);
        post.Dirty = changed;
        post.Save();

        Assert.Equal(updated ? 60.0 : 50.0, Parameter(post, "AutoSizeZ"));
    }

    [Fact]
    public void AutoSize_OnASheetMetalPartUsesTheFlatPatternAndThickness()
    {
        var plate = (HostPartDocument)m_session.Open("Base Plate.ipt");
        Load();

        Run("Tools:AutoSize");

        // The thickness is rounded to six places so a floating-point remainder does not fail the
        // exact comparison with 0.3.
        Assert.Equal((60.0, 40.0, 0.3), (Parameter(plate, "AutoSizeX"), Parameter(plate, "AutoSizeY"), Math.Round(Parameter(plate, "AutoSizeZ"), 6)));
    }

    [Fact]
    public void AutoSize_WithTheOrientedBoxMeasuresTheUnitedBodies()
    {
        SaveConfiguration(c => c.AutoSize.UseOrientedBoundingBox = true);
        var handle = (HostPartDocument)m_session.Open("Handle.ipt");
        Load();

        Run("Tools:AutoSize");

        // The oriented box's sides are sorted: X the longest, Z the shortest.
        Assert.Equal((40.0, 3.0, 3.0), (Parameter(handle, "AutoSizeX"), Parameter(handle, "AutoSizeY"), Parameter(handle, "AutoSizeZ")));
    }

    [Fact]
    public void CreateIndependent_ACancelledSaveDialogChangesNothing()
    {
        HostAssemblyDocument cart = OpenCart();
        Preselect(cart, "Post:1");
        Load();
        // A null from the dialog handler means the dialog was cancelled.
        App.FileDialogHandler = _ => null;
        string[] filesBefore = Directory.GetFiles(m_session.SamplesFolder);

        Run("Tools:CreateIndependent");

        Assert.Equal("Post.ipt", FileOf(Occurrence(cart, "Post:1")));
        // The same file list shows that no copy was written.
        Assert.Equal(filesBefore, Directory.GetFiles(m_session.SamplesFolder));
    }

    [Fact]
    public void TheButtons_AreOfferedForTheDocumentTypesTheirJobsTake()
    {
        OpenCart();
        Load();

        // The loader registered the four buttons in this order.
        Assert.Equal(
            new[] { "Tools:ReplaceWithSelected", "Tools:CreateIndependent", "Tools:CopyWithMates", "Tools:AutoSize" },
            m_loader!.ModuleButtons.Select(b => b.ButtonDef!.InternalName).ToArray());
        var part = (HostDocument)m_session.Open("Post.ipt");
        IReadOnlyList<ModuleButtonDescriptor> buttons = m_module.GetRibbonButtons();
        // Opened on a part, only AutoSize is enabled; the three jobs that work on assemblies are
        // not.
        Assert.Equal(new[] { false, false, false, true }, buttons.Select(b => b.ShouldEnable!(part)).ToArray());
    }

    private static List<HostAssemblyConstraint> Constraints(HostAssemblyDocument assembly) =>
        assembly.Definition.AllConstraints.Cast<HostAssemblyConstraint>().ToList();

    private static List<HostOccurrence> Occurrences(HostAssemblyDocument assembly) =>
        assembly.Definition.AllOccurrences.Cast<HostOccurrence>().ToList();

    /// <summary>
    /// Each constraint kind is mapped to its value parameter; any other kind throws, so an
    /// unexpected constraint fails the test.
    /// </summary>
    private static object ValueOf(HostAssemblyConstraint constraint) => constraint switch
    {
        MateConstraint mate => mate.Offset,
        FlushConstraint flush => flush.Offset,
        AngleConstraint angle => angle.Angle,
        _ => throw new InvalidOperationException(),
    };

    /// <summary>
    /// Drives the modal forms a command opens, from a WinForms timer that runs inside their message loops: for each
    /// open form the step chooses a button to press (posted, so the timer keeps running under a nested dialog).
    /// A form the step does not handle (a message box, say) is recorded as unexpected and closed, so a failure shows
    /// instead of hanging; after 30 s everything still open is closed.
    /// </summary>
    private sealed class FormDriver : IDisposable
    {
        private readonly Func<Form, Button?> m_step;
        /// <summary>
        /// A WinForms timer ticks on the UI thread's message loop, and that includes the nested
        /// loop of a modal dialog, so ticks keep coming while Execute is blocked.
        /// </summary>
        private readonly System.Windows.Forms.Timer m_timer = new() { Interval = 50 };
        private readonly DateTime m_deadline = DateTime.UtcNow.AddSeconds(30);
        /// <summary>
        /// These forms have a queued action that has not run yet, so later ticks do not queue a
        /// second action for them.
        /// </summary>
        private readonly HashSet<Form> m_pending = new();

        public FormDriver(Func<Form, Button?>? step = null)
        {
            m_step = step ?? (_ => null);
            m_timer.Tick += (_, _) => Tick();
            m_timer.Start();
        }

        public List<string> Unexpected { get; } = new();

        public static T Find<T>(Control parent, Func<T, bool> match) where T : Control =>
            All(parent).OfType<T>().First(match);

        private static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        private void Tick()
        {
            // Only visible forms are handled, and the list is copied before the loop runs.
            foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
            {
                if (m_pending.Contains(form))
                {
                    continue;
                }

                // Once the deadline passes, the step is no longer asked, so every open form is
                // recorded and closed.
                Button? button = DateTime.UtcNow < m_deadline ? m_step(form) : null;
                m_pending.Add(form);
                // The action is posted so that Tick returns before the click. A click that opens a
                // nested dialog then blocks inside that dialog's loop, where the timer keeps
                // ticking.
                form.BeginInvoke(new Action(() =>
                {
                    m_pending.Remove(form);
                    if (button != null)
                    {
                        button.PerformClick();
                        return;
                    }

                    // The entry holds the form's type, title and every non-empty control text
                    // joined with " | ", so a failure shows what the box said.
                    Unexpected.Add($"{form.GetType().Name} '{form.Text}': {string.Join(" | ", All(form).Select(c => c.Text).Where(t => t.Length > 0))}");
                    form.Close();
                }));
            }
        }

        public void Dispose()
        {
            m_timer.Stop();
            m_timer.Dispose();
        }
    }
}

internal static class HostApplicationTestExtensions
{
    /// <summary>
    /// Casting to HostTransactionManager exposes the list of transactions and the EndCheck hook
    /// that the tests inspect and set.
    /// </summary>
    public static HostTransactionManager Transactions(this HostApplication application) =>
        (HostTransactionManager)application.TransactionManager;
}
