using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Inventor;
using PropertyTools.Modules;
using Application = Inventor.Application;

namespace ToolsModule;

/// <summary>
/// The Tools module: one ribbon button per service (Replace selected, Create independent, Copy
/// with mates, Auto size) on a Tools panel of the add-in's tab, Auto Size for the expression
/// picker and the property panel, and Auto size on save. Options come from
/// <see cref="ToolsModuleConfigurationStore.ConfigurationFileName"/> in the host's configuration
/// folder and are read each time they are needed.
/// </summary>
public sealed class ToolsPropertyToolsModule : IPropertyToolsModule, IAutoSizeCapable
{
    internal const string Id = "Tools";

    internal const string ReplaceWithSelectedButtonName = "Tools:ReplaceWithSelected";
    internal const string CreateIndependentButtonName = "Tools:CreateIndependent";
    internal const string CopyWithMatesButtonName = "Tools:CopyWithMates";
    internal const string AutoSizeButtonName = "Tools:AutoSize";

    // A panel of its own on the add-in's tab, named like the tab's General and Property panels.
    private const string PanelInternalName = "PropertyTools:PropertyTools:ToolsPanel";
    private const string PanelDisplayName = "Tools";

    private const string CopyWithMatesCaption = "Copy with mates";
    private const string AutoSizeCaption = "Auto size";

    private IModuleHost? m_host;
    private Bitmap? m_autoSizeSmallIcon;

    public string ModuleId => Id;

    public string DisplayName => "Tools";

    public void Initialize(IModuleHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        m_host = host;
        host.DocumentSaving += OnDocumentSaving;
    }

    /// <summary>
    /// Copy with mates and Auto size are left out while their options say Enabled = false; the
    /// other two have no such option and are always offered.
    /// </summary>
    public IReadOnlyList<ModuleButtonDescriptor> GetRibbonButtons()
    {
        ToolsModuleConfiguration configuration = GetConfiguration();
        var buttons = new List<ModuleButtonDescriptor>
        {
            CreateButton(
                ReplaceWithSelectedButtonName,
                "Replace selected",
                "Replace a component with another component of the assembly",
                "Replaces one or every first-level instance of a target component in the active assembly with a picked source component.",
                "ReplaceSelected.png",
                DocumentTabFilter.Assembly,
                ExecuteReplaceWithSelected),
            CreateButton(
                CreateIndependentButtonName,
                "Create independent",
                "Save a copy of a component and use the copy here",
                "Saves a copy of the selected or picked first-level component under a new name and replaces that instance with it. A drawing beside the component is copied and relinked to the copy.",
                "CreateIndependent.png",
                DocumentTabFilter.Assembly,
                ExecuteCreateIndependent)
        };

        if (configuration.CopyWithMates.Enabled)
        {
            buttons.Add(CreateButton(
                CopyWithMatesButtonName,
                "Copy with mates",
                "Insert a copy of a component with its constraints and joints",
                "Inserts a copy of the selected or picked first-level component and re-creates its assembly constraints and joints against the same partners.",
                "CopyWithMates.png",
                DocumentTabFilter.Assembly,
                ExecuteCopyWithMates));
        }

        if (configuration.AutoSize.Enabled)
        {
            AutoSizeOptions autoSize = configuration.AutoSize;
            buttons.Add(CreateButton(
                AutoSizeButtonName,
                "Auto size",
                "Write the document's extents into user parameters",
                $"Activates Auto size on the active part or assembly and writes its extents into the user parameters {autoSize.ParameterNameX}, {autoSize.ParameterNameY} and {autoSize.ParameterNameZ}.",
                "AutoSize.png",
                DocumentTabFilter.Part | DocumentTabFilter.SheetMetal | DocumentTabFilter.Assembly,
                ExecuteAutoSize));
        }

        return buttons;
    }

    /// <summary>
    /// The module holds no settings page: nothing in it edits <see cref="ToolsModuleConfiguration"/>.
    /// </summary>
    public Control? CreateSettingsPage()
    {
        return null;
    }

    public (bool, bool) GetAutoSizeInfo(Document document)
    {
        if (document is null)
        {
            return (false, false);
        }

        AutoSizeOptions options = GetConfiguration().AutoSize;
        bool supports = SupportsAutoSize(document, options);
        return (supports, supports && AutoSizeService.IsActivated(document, options.ActivatedPropertyName));
    }

    /// <summary>
    /// One 16 px bitmap, kept by the module and disposed with it; null when the image is missing.
    /// </summary>
    public Bitmap? GetAutoSizeSmallIcon()
    {
        if (m_autoSizeSmallIcon is null)
        {
            string? imagePath = UI.ReplaceWithSelectedDialog.ResolveImagePath("AutoSize.png");
            if (System.IO.File.Exists(imagePath))
            {
                using var source = new Bitmap(imagePath);
                m_autoSizeSmallIcon = new Bitmap(source, new Size(16, 16));
            }
        }

        return m_autoSizeSmallIcon;
    }

    /// <summary>
    /// Marks the document as Auto size activated and writes its extents. The flag is set even
    /// when nothing can be measured yet, so a later save or panel update fills the parameters.
    /// </summary>
    public bool RunAutoSize(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);

        AutoSizeOptions options = GetConfiguration().AutoSize;
        if (!SupportsAutoSize(document, options))
        {
            return false;
        }

        using (m_host?.SuppressDocumentChangeEvents())
        {
            AutoSizeService.SetActivated(document, options.ActivatedPropertyName, true);
            return AutoSizeService.ApplyExtents(document, options, Log);
        }
    }

    public void DeactivateAutoSize(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);

        AutoSizeOptions options = GetConfiguration().AutoSize;
        if (!IsPartOrAssembly(document))
        {
            return;
        }

        using (m_host?.SuppressDocumentChangeEvents())
        {
            AutoSizeService.SetActivated(document, options.ActivatedPropertyName, false);
            if (options.DeleteParametersOnDeactivation)
            {
                AutoSizeService.DeleteAutoSizeParameters(document, options);
            }
        }
    }

    public void Dispose()
    {
        if (m_host is not null)
        {
            m_host.DocumentSaving -= OnDocumentSaving;
            m_host = null;
        }

        m_autoSizeSmallIcon?.Dispose();
        m_autoSizeSmallIcon = null;
    }

    private void ExecuteReplaceWithSelected()
    {
        if (!TryGetActiveAssembly(out Application app, out AssemblyDocument assemblyDocument))
        {
            return;
        }

        // The dialog takes the preselected first-level component as target, or starts a pick.
        using var dialog = new ToolsModule.UI.ReplaceWithSelectedDialog(app, assemblyDocument, Log);
        dialog.ShowDialog();
    }

    /// <summary>
    /// The module has no dialog for the request's choices: the picked instance alone is replaced,
    /// a drawing beside the component is copied and relinked, and Vault numbering is used only
    /// when the options allow it by default and Vault is available.
    /// </summary>
    private void ExecuteCreateIndependent()
    {
        if (!TryGetActiveAssembly(out Application app, out AssemblyDocument assemblyDocument))
        {
            return;
        }

        ComponentOccurrence? occurrence =
            CreateIndependentService.TryGetPreselectedFirstLevelOccurrence(assemblyDocument)
            ?? CreateIndependentService.PickFirstLevelOccurrence(app, assemblyDocument, "Select the component to make independent");
        if (occurrence is null)
        {
            return;
        }

        CreateIndependentOptions options = GetConfiguration().CreateIndependent;
        string originalFilePath = CreateIndependentService.GetOccurrenceFileName(occurrence);
        string folder = CreateIndependentService.GetComponentFolder(occurrence);

        bool useVaultNumbering = options.AllowVaultNumbering
            && options.UseVaultNumberingByDefault
            && CreateIndependentService.IsVaultNumberingAvailable(app);

        string? newFilePath;
        if (useVaultNumbering)
        {
            newFilePath = CreateIndependentService.ResolveVaultNumberedFilePath(
                app, originalFilePath, folder, FindVaultSchemeId(app, options.DefaultVaultSchemeName), Log)
                ?? throw new InvalidOperationException("The Vault number does not make a valid file name.");
        }
        else
        {
            newFilePath = CreateIndependentService.ShowSaveCopyAsDialog(
                app,
                originalFilePath,
                folder,
                CreateIndependentService.GetSuggestedFileNameWithoutExtension(originalFilePath));
        }

        // A cancelled save dialog ends the command without changes.
        if (string.IsNullOrWhiteSpace(newFilePath))
        {
            return;
        }

        CreateIndependentService.CreateIndependent(new CreateIndependentRequest(
            AssemblyDocument: assemblyDocument,
            Occurrence: occurrence,
            NewFilePath: newFilePath!,
            CopyDrawing: CreateIndependentService.GetMatchingDrawingPaths(originalFilePath).Count > 0,
            ReplaceAllOccurrences: false,
            UseVaultNumbering: useVaultNumbering,
            KeepCopiedDrawingOpen: options.KeepCopiedDrawingOpen));

        CreateIndependentService.SelectOccurrence(assemblyDocument, occurrence);
        Log($"Create independent: '{occurrence.Name}' now uses '{newFilePath}'.");
    }

    private void ExecuteCopyWithMates()
    {
        if (!TryGetActiveAssembly(out Application app, out AssemblyDocument assemblyDocument))
        {
            return;
        }

        ComponentOccurrence? sourceOccurrence =
            CreateIndependentService.TryGetPreselectedFirstLevelOccurrence(assemblyDocument)
            ?? PickOccurrence(app, assemblyDocument, "Select the component to copy with its mates");
        if (sourceOccurrence is null)
        {
            return;
        }

        CopyWithMatesOptions options = GetConfiguration().CopyWithMates;
        CopyWithMatesResult result = CopyWithMatesService.CopyWithMates(assemblyDocument, sourceOccurrence, options, Log);

        Log($"Copy with mates: '{result.NewOccurrence?.Name}' added; constraints {result.ConstraintsRecreated} re-created, {result.ConstraintsSkipped} skipped; joints {result.JointsRecreated} re-created, {result.JointsSkipped} skipped.");
        if (!string.IsNullOrWhiteSpace(result.Note))
        {
            MessageBox.Show(result.Note, CopyWithMatesCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void ExecuteAutoSize()
    {
        Document? document = GetActiveDocument();
        if (document is null || !SupportsAutoSize(document, GetConfiguration().AutoSize))
        {
            return;
        }

        if (!RunAutoSize(document))
        {
            MessageBox.Show(
                "Auto size is active on this document, but its extents could not be measured yet. They are written on the next save or update.",
                AutoSizeCaption,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Runs before the host saves a document. Only documents with Auto size activated are
    /// updated, on every save or only on saves of changed documents as UpdateOnSaveMode says.
    /// Failures are logged and never stop the save.
    /// </summary>
    private void OnDocumentSaving(object? sender, DocumentSavingEventArgs e)
    {
        Document? document = e?.Document;
        if (document is null)
        {
            return;
        }

        try
        {
            AutoSizeOptions options = GetConfiguration().AutoSize;
            if (options.UpdateOnSaveMode == AutoSizeUpdateOnSaveMode.Never
                || !SupportsAutoSize(document, options)
                || !AutoSizeService.IsActivated(document, options.ActivatedPropertyName))
            {
                return;
            }

            if (options.UpdateOnSaveMode == AutoSizeUpdateOnSaveMode.OnDirtySaveOnly && !IsDirty(document))
            {
                return;
            }

            using (m_host?.SuppressDocumentChangeEvents())
            {
                AutoSizeService.ApplyExtents(document, options, Log);
            }
        }
        catch (Exception ex)
        {
            Log("Auto size on save failed.", ex);
        }
    }

    private ModuleButtonDescriptor CreateButton(
        string internalName,
        string label,
        string tooltip,
        string description,
        string iconFileName,
        DocumentTabFilter documentTypes,
        Action execute)
    {
        return new ModuleButtonDescriptor
        {
            InternalName = internalName,
            Label = label,
            Tooltip = tooltip,
            Description = description,
            IconFilePath = UI.ReplaceWithSelectedDialog.ResolveImagePath(iconFileName),
            RibbonPanelName = PanelDisplayName,
            RibbonPanelInternalName = PanelInternalName,
            ShouldEnable = document => MatchesDocumentTypes(document, documentTypes),
            Execute = () => RunCommand(label, execute)
        };
    }

    /// <summary>
    /// The host calls Execute from its command event, so nothing may escape: a failure is logged
    /// and its message shown.
    /// </summary>
    private void RunCommand(string caption, Action execute)
    {
        try
        {
            execute();
        }
        catch (Exception ex)
        {
            Log($"{caption} failed.", ex);
            MessageBox.Show(ex.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private bool MatchesDocumentTypes(object? documentHint, DocumentTabFilter documentTypes)
    {
        Document? document = documentHint as Document ?? GetActiveDocument();
        return document is not null && (GetDocumentTypes(document) & documentTypes) != DocumentTabFilter.None;
    }

    /// <summary>
    /// A part counts as both Part and SheetMetal: every button that takes one takes the other.
    /// </summary>
    private static DocumentTabFilter GetDocumentTypes(Document document)
    {
        try
        {
            return document.DocumentType switch
            {
                DocumentTypeEnum.kPartDocumentObject => DocumentTabFilter.Part | DocumentTabFilter.SheetMetal,
                DocumentTypeEnum.kAssemblyDocumentObject => DocumentTabFilter.Assembly,
                DocumentTypeEnum.kDrawingDocumentObject => DocumentTabFilter.Drawing,
                _ => DocumentTabFilter.None
            };
        }
        catch
        {
            return DocumentTabFilter.None;
        }
    }

    private static bool IsPartOrAssembly(Document document)
    {
        return (GetDocumentTypes(document) & (DocumentTabFilter.Part | DocumentTabFilter.Assembly)) != DocumentTabFilter.None;
    }

    /// <summary>
    /// AutoSizeService measures and writes parts and assemblies.
    /// </summary>
    private static bool SupportsAutoSize(Document document, AutoSizeOptions options)
    {
        return options.Enabled && IsPartOrAssembly(document);
    }

    /// <summary>
    /// A document whose Dirty flag cannot be read counts as unchanged.
    /// </summary>
    private static bool IsDirty(Document document)
    {
        try
        {
            return document.Dirty;
        }
        catch
        {
            return false;
        }
    }

    private Document? GetActiveDocument()
    {
        try
        {
            return m_host?.InventorApp?.ActiveDocument;
        }
        catch
        {
            return null;
        }
    }

    private bool TryGetActiveAssembly(out Application app, out AssemblyDocument assemblyDocument)
    {
        app = m_host?.InventorApp!;
        assemblyDocument = null!;
        Document? document = GetActiveDocument();
        if (app is null
            || document is not AssemblyDocument activeAssembly)
        {
            Log("A Tools command needs an active assembly.");
            return false;
        }

        assemblyDocument = activeAssembly;
        return true;
    }

    /// <summary>
    /// Esc or a pick of anything but a component gives null. Copy with mates itself refuses a
    /// component below the first level.
    /// </summary>
    private static ComponentOccurrence? PickOccurrence(Application app, AssemblyDocument assemblyDocument, string prompt)
    {
        try
        {
            assemblyDocument.SelectSet.Clear();
            return app.CommandManager.Pick(SelectionFilterEnum.kAssemblyOccurrenceFilter, prompt) as ComponentOccurrence;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A blank or unknown scheme name gives -1, Vault's default scheme.
    /// </summary>
    private long FindVaultSchemeId(Application app, string? schemeName)
    {
        if (string.IsNullOrWhiteSpace(schemeName))
        {
            return -1L;
        }

        VaultScheme? scheme = CreateIndependentService.GetAvailableVaultSchemes(app, Log)
            .FirstOrDefault(s => string.Equals(s.Name, schemeName.Trim(), StringComparison.OrdinalIgnoreCase));
        return scheme?.Id ?? -1L;
    }

    /// <summary>
    /// Read each time a command needs it, so a changed file or configuration folder counts at once.
    /// </summary>
    private ToolsModuleConfiguration GetConfiguration()
    {
        return ToolsModuleConfigurationStore.Load(
            ToolsModuleConfigurationStore.GetConfigurationFilePath(m_host?.GetConfigDirectory()), Log);
    }

    private void Log(string message)
    {
        m_host?.Log(message);
    }

    private void Log(string message, Exception exception)
    {
        m_host?.Log(message, exception);
    }
}
