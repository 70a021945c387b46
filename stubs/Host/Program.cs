// Part of the stand-in for the CAD host (which can't be had here). The stand-in's start program does the host's part:
// it creates the application and its main window, creates the add-in (AddInServer, from PropertyTools.dll beside
// this exe) and activates it, opens the documents named on the command line (default: the samples Cart.idw and
// Cart.iam), raises OnReady, runs the window, and deactivates the add-in when the window closes.
// `--print [document]` prints a document instead (its occurrences and properties), without a window.
using System.Windows.Forms;
using Inventor;
using PropertyTools;

namespace StandInHost;

public static class Program
{
    public static string SamplesFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Samples");

    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--print")
        {
            string path = args.Length > 1 ? args[1] : Path.Combine(SamplesFolder, "Cart.iam");
            Print((HostDocument)new HostApplication().Documents.Open(path));
            return 0;
        }

        System.Windows.Forms.Application.EnableVisualStyles();
        // An exception escaping a window's message handling is reported and the host keeps running (without a
        // handler WinForms on Mono ends the application).
        System.Windows.Forms.Application.ThreadException += (_, e) =>
            Console.Error.WriteLine($"[stand-in host] unhandled exception in the user interface: {e.Exception}");
        var application = new HostApplication();
        var mainWindow = new HostMainWindow(application);
        application.MainWindow = mainWindow;
        mainWindow.Show();

        // The host loads its add-ins once its main window is up.
        var addIn = new AddInServer();
        // The add-in is always activated with FirstTime true here, unlike the real host, which
        // passes true only the first time the add-in is loaded and false on later starts.
        addIn.Activate(new HostAddInSite(application), true);

        string[] documents = args.Length > 0
            ? args
            : new[] { Path.Combine(SamplesFolder, "Cart.idw"), Path.Combine(SamplesFolder, "Cart.iam") };
        foreach (string document in documents)
        {
            try
            {
                application.Documents.Open(document);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine($"[stand-in host] could not open {document}: {exception.Message}");
            }
        }

        application.Events.RaiseReady(EventTimingEnum.kBefore);
        application.Events.RaiseReady(EventTimingEnum.kAfter);
        application.StatusBarText = "Ready";
        try
        {
            System.Windows.Forms.Application.Run(mainWindow);
        }
        finally
        {
            addIn.Deactivate();
        }

        return 0;
    }

    public static void Print(HostDocument document)
    {
        Console.WriteLine($"{document.DisplayName}  ({SampleFormat.KindName(document.DocumentType)}{(document.SubType.Length > 0 ? ", " + document.SubType : "")})");
        PrintProperties(document.PropertySets, "  ");
        if (document is HostAssemblyDocument assembly)
        {
            Console.WriteLine($"  mass: {Mass(document, assembly.Definition.MassProperties.Mass)}");
            foreach (HostOccurrence occurrence in assembly.Definition.AllOccurrences.Items)
            {
                PrintOccurrence(occurrence, "  ");
            }
        }
        else if (document is HostDrawingDocument drawing)
        {
            foreach (HostSheet sheet in drawing.AllSheets.Items.Cast<HostSheet>())
            {
                foreach (HostDrawingView view in sheet.Views.Items.Cast<HostDrawingView>())
                {
                    Console.WriteLine($"  {sheet.Name} / {view.Name}: {view.Model.DisplayName} at 1:{1 / view.Scale:0.##}");
                }
            }
        }
        else if (document is HostPartDocument part)
        {
            PrintPart(part, "  ");
        }
    }

    private static void PrintOccurrence(HostOccurrence occurrence, string indent)
    {
        Vector at = occurrence.Transformation.Translation;
        string state = (occurrence.Suppressed ? " suppressed" : "") + (occurrence.Visible ? "" : " hidden");
        if (occurrence.Definition is HostVirtualComponentDefinition virtualDefinition)
        {
            Console.WriteLine($"{indent}- {occurrence.Name}  [virtual '{virtualDefinition.DisplayName}', {Mass(virtualDefinition.Assembly, virtualDefinition.MassProperties.Mass)}]{state}");
            PrintProperties(virtualDefinition.PropertySets, indent + "    ");
            return;
        }

        var document = (HostDocument)occurrence.Definition.Document;
        Console.WriteLine(FormattableString.Invariant($"{indent}- {occurrence.Name}  [{document.DisplayName}] at ({at.X:0.##}, {at.Y:0.##}, {at.Z:0.##}) cm{state}"));
        if (occurrence.Definition is HostAssemblyComponentDefinition)
        {
            foreach (HostOccurrence sub in occurrence.SubOccurrences)
            {
                PrintOccurrence(sub, indent + "    ");
            }
        }
        else if (document is HostPartDocument part && occurrence.Name.EndsWith(":1", StringComparison.Ordinal))
        {
            PrintProperties(part.PropertySets, indent + "    ");
            PrintPart(part, indent + "    ");
        }
    }

    private static void PrintPart(HostPartDocument part, string indent)
    {
        HostPartComponentDefinition definition = part.Definition;
        HostVector size = definition.BoxSize;
        Console.WriteLine(FormattableString.Invariant(
            $"{indent}box {size.X:0.###} x {size.Y:0.###} x {size.Z:0.###} cm, {definition.MaterialAsset.DisplayName}, {Mass(part, definition.MassProperties.Mass)}, BOM {BomStructures.ToName(definition.BOMStructure)}{(definition is HostSheetMetalComponentDefinition sheet ? ", sheet metal " + sheet.Thickness.Expression : "")}"));
    }

    private static void PrintProperties(HostPropertySets sets, string indent)
    {
        foreach (HostPropertySet set in sets.Items)
        {
            foreach (HostProperty property in set.Items.Where(p => p.ValueText.Length > 0 && p.Name != "Last Saved By"))
            {
                Console.WriteLine($"{indent}{property.Name}: {property.ValueText}");
            }
        }
    }

    private static string Mass(HostDocument document, double kilograms) =>
        document.Units.GetStringFromValue(kilograms, "kDefaultDisplayMassUnits");
}
