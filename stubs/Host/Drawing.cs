// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's drawing documents:
// sheets, drawing views that reference a model document (through a DocumentDescriptor whose file descriptor can
// replace the reference), and the descriptors occurrences share.
using System.Xml.Linq;
using Inventor;

namespace StandInHost;

public class HostDrawingDocument : HostDocument, DrawingDocument
{
    internal HostDrawingDocument(HostApplication application)
        : base(application, DocumentTypeEnum.kDrawingDocumentObject, string.Empty)
    {
        AllSheets = new HostSheets(this);
        SelectionPriority = SelectionPriorityEnum.kComponentSelectionPriority;
    }

    public HostSheets AllSheets { get; }

    public Sheets Sheets => AllSheets;

    public HostSheet? CurrentSheet { get; internal set; }

    /// <summary>
    /// A drawing made here starts with no sheets, so CurrentSheet stays null and ActiveSheet gives
    /// null until AllSheets.Add or ReadBody adds a sheet; a drawing in the host always has at least
    /// one sheet.
    /// </summary>
    public Sheet ActiveSheet => CurrentSheet!;

    internal IEnumerable<HostDrawingView> AllViews => AllSheets.Items.Cast<HostSheet>().SelectMany(sheet => sheet.Views.Items.Cast<HostDrawingView>());

    protected internal override IEnumerable<Document> DirectReferences() => AllViews.Select(view => (Document)view.Model);

    /// <summary>Points every view of one model at another file (FileDescriptor.ReplaceReference).</summary>
    internal void ReplaceModel(HostDocument old, string fullFileName)
    {
        // The replacement file is opened as it stands, with no check that it shares the old
        // model's ancestry. The host's ReplaceReference requires that before it will swap a
        // reference.
        var replacement = (HostDocument)Application.Documents.Open(fullFileName, OpenVisible: false);
        foreach (HostDrawingView view in AllViews.Where(view => ReferenceEquals(view.Model, old)))
        {
            view.Model = replacement;
        }

        MarkChanged(requiresUpdate: true);
    }

    protected internal override void ReadBody(XElement root, string folder)
    {
        XElement sheets = root.Element("Sheets") ?? new XElement("Sheets");
        foreach (XElement sheetElement in sheets.Elements("Sheet"))
        {
            HostSheet sheet = AllSheets.Add((string?)sheetElement.Attribute("name"), (string?)sheetElement.Attribute("size") ?? "A3");
            foreach (XElement viewElement in sheetElement.Elements("View"))
            {
                string file = (string?)viewElement.Attribute("file") ?? throw HostErrors.Failed($"{FullFileName}: a view has no file.");
                var model = (HostDocument)Application.Documents.Open(Path.Combine(folder, file), OpenVisible: false);
                sheet.Views.Add(model, (string?)viewElement.Attribute("name"), (double?)viewElement.Attribute("scale") ?? 1.0);
            }
        }

        string? active = (string?)sheets.Attribute("active");
        CurrentSheet = AllSheets.Items.Cast<HostSheet>().FirstOrDefault(sheet => sheet.Name == active)
            ?? AllSheets.Items.Cast<HostSheet>().FirstOrDefault();
    }

    protected internal override void WriteBody(XElement root, string folder)
    {
        var sheets = new XElement("Sheets");
        if (CurrentSheet != null)
        {
            sheets.Add(new XAttribute("active", CurrentSheet.Name));
        }

        foreach (HostSheet sheet in AllSheets.Items.Cast<HostSheet>())
        {
            var sheetElement = new XElement("Sheet", new XAttribute("name", sheet.Name), new XAttribute("size", sheet.Size));
            foreach (HostDrawingView view in sheet.Views.Items.Cast<HostDrawingView>())
            {
                sheetElement.Add(new XElement("View", new XAttribute("name", view.Name),
                    new XAttribute("file", SampleFormat.RelativePath(folder, view.Model.FullFileName)),
                    new XAttribute("scale", view.Scale)));
            }

            sheets.Add(sheetElement);
        }

        root.Add(sheets);
    }
}

public class HostSheets : HostList<Sheet>, Sheets
{
    private readonly HostDrawingDocument m_drawing;

    internal HostSheets(HostDrawingDocument drawing)
    {
        m_drawing = drawing;
    }

    /// <summary>Adds a sheet ("Sheet:n" when no name is given); the first sheet becomes the active one.</summary>
    public HostSheet Add(string? name = null, string size = "A3")
    {
        var sheet = new HostSheet(m_drawing, name ?? "Sheet:" + (Items.Count + 1), size);
        Items.Add(sheet);
        m_drawing.CurrentSheet ??= sheet;
        m_drawing.MarkChanged();
        return sheet;
    }
}

public class HostSheet : Sheet
{
    internal HostSheet(HostDrawingDocument drawing, string name, string size)
    {
        Drawing = drawing;
        Name = name;
        Size = size;
        Views = new HostDrawingViews(this);
    }

    public HostDrawingDocument Drawing { get; }

    public string Name { get; }

    public string Size { get; }

    public HostDrawingViews Views { get; }

    public DrawingViews DrawingViews => Views;

    public override string ToString() => Name;
}

public class HostDrawingViews : HostList<DrawingView>, DrawingViews
{
    private readonly HostSheet m_sheet;

    internal HostDrawingViews(HostSheet sheet)
    {
        m_sheet = sheet;
    }

    /// <summary>A base view of a model document ("VIEWn" when no name is given).</summary>
    public HostDrawingView Add(HostDocument model, string? name = null, double scale = 1.0)
    {
        if (model.DocumentType is not (DocumentTypeEnum.kPartDocumentObject or DocumentTypeEnum.kAssemblyDocumentObject))
        {
            throw HostErrors.InvalidArgument("A drawing view shows a part or an assembly.");
        }

        int number = m_sheet.Drawing.AllViews.Count() + 1;
        var view = new HostDrawingView(m_sheet, name ?? "VIEW" + number, model, scale);
        Items.Add(view);
        m_sheet.Drawing.MarkChanged();
        return view;
    }
}

public class HostDrawingView : DrawingView
{
    internal HostDrawingView(HostSheet sheet, string name, HostDocument model, double scale)
    {
        Sheet = sheet;
        Name = name;
        Model = model;
        Scale = scale;
    }

    public HostSheet Sheet { get; }

    public string Name { get; }

    public double Scale { get; set; }

    /// <summary>The model document the view shows.</summary>
    public HostDocument Model { get; internal set; }

    /// <summary>Read late-bound by the add-in (ReferencedDocumentDescriptor.ReferencedDocument).</summary>
    public DocumentDescriptor ReferencedDocumentDescriptor =>
        new HostDocumentDescriptor(Model, path => Sheet.Drawing.ReplaceModel(Model, path));

    public override string ToString() => Name;
}

/// <summary>Describes a referenced document; its file descriptor can point the reference at another file.</summary>
public class HostDocumentDescriptor : DocumentDescriptor
{
    private readonly HostDocument m_document;

    internal HostDocumentDescriptor(HostDocument document, Action<string> replace)
    {
        m_document = document;
        ReferencedFileDescriptor = new HostFileDescriptor(document.FullFileName, replace);
    }

    public string FullDocumentName => m_document.FullFileName;

    public object ReferencedDocument => m_document;

    public FileDescriptor ReferencedFileDescriptor { get; }
}

public class HostFileDescriptor : FileDescriptor
{
    private readonly Action<string> m_replace;

    internal HostFileDescriptor(string fullFileName, Action<string> replace)
    {
        FullFileName = fullFileName;
        m_replace = replace;
    }

    public string FullFileName { get; private set; }

    public void ReplaceReference(string FullFileName)
    {
        m_replace(FullFileName);
        this.FullFileName = Path.GetFullPath(FullFileName);
    }
}
