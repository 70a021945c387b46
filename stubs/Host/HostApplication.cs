// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's Application object and
// its small option objects: GeneralOptions, AssemblyOptions, SoftwareVersion, ApplicationAddIns and the file dialog.
using System.Runtime.InteropServices;
using Inventor;

namespace StandInHost;

public class HostApplication : Inventor.Application
{
    private string m_statusBarText = string.Empty;

    public HostApplication()
    {
        Events = new HostApplicationEvents(this);
        Documents = new HostDocuments(this);
        TransientGeometry = new HostTransientGeometry();
        TransientObjects = new HostTransientObjects();
        TransactionManager = new HostTransactionManager(this);
        ThemeManager = new HostThemeManager(this);
        AssetLibraries = new HostAssetLibraries();
        ActiveMaterialLibrary = AssetLibraries[1];
        CommandManager = new HostCommandManager(this);
        UserInterfaceManager = new HostUserInterfaceManager(this);
    }

    public ObjectTypeEnum Type => HostErrors.Named<ObjectTypeEnum>("kApplicationObject");

    public HostApplicationEvents Events { get; }

    public ApplicationEvents ApplicationEvents => Events;

    public HostDocuments Documents { get; }

    Inventor.Documents Inventor.Application.Documents => Documents;

    public SoftwareVersion SoftwareVersion { get; } = new HostSoftwareVersion();

    public HostApplicationAddIns AddIns { get; } = new();

    public ApplicationAddIns ApplicationAddIns => AddIns;

    public TransactionManager TransactionManager { get; }

    public TransientGeometry TransientGeometry { get; }

    public TransientObjects TransientObjects { get; }

    public AssemblyOptions AssemblyOptions { get; } = new HostAssemblyOptions();

    /// <summary>Typed as the stand-in's class so the add-in's late-bound UserName read finds a public member.</summary>
    public HostGeneralOptions GeneralOptions { get; } = new();

    GeneralOptions Inventor.Application.GeneralOptions => GeneralOptions;

    public TransientBRep TransientBRep { get; } = new HostTransientBRep();

    public AssetLibrary ActiveMaterialLibrary { get; set; }

    public HostAssetLibraries AssetLibraries { get; }

    AssetLibraries Inventor.Application.AssetLibraries => AssetLibraries;

    public _Document ActiveDocument => Documents.Active!;

    /// <summary>The stand-in has no in-place editing, so this is the active document.</summary>
    public _Document ActiveEditDocument => ActiveDocument;

    /// <summary>The active document's view (camera, frame; see View.cs); null when no document is open.</summary>
    public View ActiveView => Documents.Active is { } active ? HostView.Of(active) : null!;

    /// <summary>The control that draws the active document's view (made on first use), for the main window to dock.</summary>
    public HostGraphicsWindow GraphicsWindow => HostGraphicsWindow.Of(this);

    /// <summary>The handle of the main window the start program registers; 0 while there is none.</summary>
    public int MainFrameHWND => MainWindow != null && MainWindow.IsHandleCreated ? MainWindow.Handle.ToInt32() : 0;

    /// <summary>The stand-in's main window, set by the start program (owner of dialogs, MainFrameHWND).</summary>
    public System.Windows.Forms.Form? MainWindow { get; set; }

    public CommandManager CommandManager { get; }

    public HostCommandManager Commands => (HostCommandManager)CommandManager;

    public string StatusBarText
    {
        get => m_statusBarText;
        set
        {
            m_statusBarText = value ?? string.Empty;
            StatusBarTextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? StatusBarTextChanged;

    public UserInterfaceManager UserInterfaceManager { get; }

    public HostUserInterfaceManager UserInterface => (HostUserInterfaceManager)UserInterfaceManager;

    public ThemeManager ThemeManager { get; }

    public HostThemeManager Themes => (HostThemeManager)ThemeManager;

    public void CreateFileDialog(out FileDialog Dialog) => Dialog = new HostFileDialog(this);

    /// <summary>When set, file dialogs ask this instead of showing a window: return the chosen file name, or null for Cancel.</summary>
    public Func<HostFileDialog, string?>? FileDialogHandler { get; set; }

    /// <summary>Exceptions thrown by add-in event handlers, which the stand-in catches and keeps going, as a COM host does.</summary>
    public List<(string Handler, Exception Exception)> HandlerErrors { get; } = new();

    internal void RecordHandlerError(string handler, Exception exception)
    {
        HandlerErrors.Add((handler, exception));
        Console.Error.WriteLine($"[stand-in host] event handler {handler} threw: {exception}");
    }
}

/// <summary>The declarations give GeneralOptions no members; the add-in reads UserName late-bound.</summary>
public class HostGeneralOptions : GeneralOptions
{
    public string UserName { get; set; } = System.Environment.UserName;
}

public class HostAssemblyOptions : AssemblyOptions
{
    public bool DeferUpdate { get; set; }
}

public class HostSoftwareVersion : SoftwareVersion
{
    public string DisplayVersion => "2025";
    public int BuildIdentifier => 0;
}

/// <summary>The add-ins known to the stand-in (its iLogic add-in); the indexer throws for an unknown id.</summary>
public class HostApplicationAddIns : HostList<ApplicationAddIn>, ApplicationAddIns
{
    /// <summary>The host comes with its iLogic add-in loaded.</summary>
    public HostApplicationAddIns()
    {
        Items.Add(new HostILogicAddIn());
    }

    public ApplicationAddIn this[string ClientId] =>
        Items.FirstOrDefault(addIn => SameClassId(addIn.ClassIdString, ClientId))
        ?? throw HostErrors.InvalidArgument($"No add-in with client id {ClientId}.");

    private static bool SameClassId(string a, string b) =>
        string.Equals(a?.Trim('{', '}'), b?.Trim('{', '}'), StringComparison.OrdinalIgnoreCase);
}

/// <summary>The host's file dialog, shown as a WinForms dialog (or answered by HostApplication.FileDialogHandler).</summary>
public class HostFileDialog : FileDialog
{
    private readonly HostApplication m_application;

    internal HostFileDialog(HostApplication application)
    {
        m_application = application;
    }

    public bool CancelError { get; set; }
    public string DialogTitle { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Filter { get; set; } = string.Empty;
    public string InitialDirectory { get; set; } = string.Empty;

    public void ShowSave() => Show("Save");

    public void ShowOpen() => Show("Open");

    private void Show(string mode)
    {
        string? chosen;
        if (m_application.FileDialogHandler != null)
        {
            chosen = m_application.FileDialogHandler(this);
        }
        else
        {
            using System.Windows.Forms.FileDialog dialog = mode == "Save"
                ? new System.Windows.Forms.SaveFileDialog()
                : new System.Windows.Forms.OpenFileDialog();
            dialog.Title = DialogTitle;
            dialog.Filter = Filter;
            dialog.InitialDirectory = InitialDirectory;
            dialog.FileName = FileName;
            chosen = dialog.ShowDialog(m_application.MainWindow) == System.Windows.Forms.DialogResult.OK ? dialog.FileName : null;
        }

        if (chosen == null)
        {
            // The host raises an error on Cancel only when asked to.
            if (CancelError)
            {
                throw new COMException("The file dialog was cancelled.", HostErrors.E_FAIL);
            }

            FileName = string.Empty;
            return;
        }

        FileName = chosen;
    }
}
