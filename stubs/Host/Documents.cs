// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's Documents collection
// (open, add, close, activate, with the application events those raise) and the members every document shares:
// file name, display name, dirty state, update, save, property sets, units, select set and highlight sets.
// Documents are read from and saved to the stand-in's own sample format (SampleFormat.cs).
using System.Collections;
using System.Xml.Linq;
using Inventor;

namespace StandInHost;

public class HostDocuments : Inventor.Documents
{
    private readonly HostApplication m_application;
    private readonly List<HostDocument> m_documents = new();
    private readonly Dictionary<DocumentTypeEnum, int> m_newCounters = new();

    internal HostDocuments(HostApplication application)
    {
        m_application = application;
    }

    /// <summary>Every document in memory, visible or only referenced.</summary>
    public int Count => m_documents.Count;

    public _Document this[int Index] => Index >= 1 && Index <= m_documents.Count
        ? m_documents[Index - 1]
        : throw HostErrors.InvalidArgument($"Index {Index} is outside 1..{m_documents.Count}.");

    /// <summary>The active document (null when none is open).</summary>
    public HostDocument? Active { get; private set; }

    public IEnumerable<HostDocument> VisibleDocuments => m_documents.Where(document => document.Visible);

    /// <summary>Raised after a document is opened, added, activated or closed, so the main window can follow.</summary>
    public event EventHandler? Changed;

    /// <summary>The open document with this file name; throws when it is not open.</summary>
    public _Document ItemByName(string FullDocumentName) =>
        Find(FullDocumentName) ?? throw HostErrors.InvalidArgument($"{FullDocumentName} is not open.");

    /// <summary>The open document with this file name, or null.</summary>
    public HostDocument? Find(string fullFileName)
    {
        string full = Path.GetFullPath(fullFileName);
        return m_documents.FirstOrDefault(document => string.Equals(document.FullFileName, full, StringComparison.Ordinal));
    }

    /// <summary>Opens a sample-format file (or returns it when already open); a visible open also activates it.</summary>
    public _Document Open(string FullDocumentName, bool OpenVisible = true)
    {
        string full = Path.GetFullPath(FullDocumentName);
        HostDocument? document = Find(full);
        if (document == null)
        {
            if (!File.Exists(full))
            {
                throw HostErrors.Failed($"File not found: {full}");
            }

            if (m_application.Events.RaiseOpenDocument(null!, full, EventTimingEnum.kBefore) == HandlingCodeEnum.kEventCanceled)
            {
                throw HostErrors.Failed($"Opening {full} was cancelled.");
            }

            document = SampleFormat.Read(m_application, full);
            m_documents.Add(document);
            m_application.Events.RaiseOpenDocument(document, full, EventTimingEnum.kAfter);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        if (OpenVisible)
        {
            document.Visible = true;
            Activate(document);
        }

        return document;
    }

    /// <summary>A new, unsaved document ("Part1", "Assembly1", ...); subType "SheetMetal" or "Weldment" picks the definition.</summary>
    public _Document Add(DocumentTypeEnum DocumentType, string TemplateFileName = "", bool CreateVisible = true, string subType = "")
    {
        m_application.Events.RaiseNewDocument(null!, EventTimingEnum.kBefore);
        HostDocument document = SampleFormat.Create(m_application, DocumentType, subType);
        m_newCounters.TryGetValue(DocumentType, out int counter);
        m_newCounters[DocumentType] = ++counter;
        document.DisplayName = SampleFormat.KindName(DocumentType) + counter;
        document.Visible = CreateVisible;
        m_documents.Add(document);
        m_application.Events.RaiseNewDocument(document, EventTimingEnum.kAfter);
        Changed?.Invoke(this, EventArgs.Empty);
        if (CreateVisible)
        {
            Activate(document);
        }

        return document;
    }

    /// <summary>Makes a visible document the active one, raising OnActivateDocument and switching the environment.</summary>
    public void Activate(HostDocument document)
    {
        if (ReferenceEquals(Active, document))
        {
            return;
        }

        if (!m_documents.Contains(document) || !document.Visible)
        {
            throw HostErrors.InvalidArgument($"{document.DisplayName} is not an open visible document.");
        }

        m_application.Events.RaiseActivateDocument(document, EventTimingEnum.kBefore);
        Active = document;
        m_application.Events.RaiseActivateDocument(document, EventTimingEnum.kAfter);
        m_application.UserInterface.ActivateEnvironment(document.RibbonName);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    internal void Close(HostDocument document)
    {
        m_documents.Remove(document);
        document.Visible = false;

        // Documents only other documents used go when nothing open refers to them any more.
        var needed = new HashSet<HostDocument>();
        foreach (HostDocument visible in VisibleDocuments)
        {
            visible.CollectReferences(needed);
        }

        m_documents.RemoveAll(other => !other.Visible && !needed.Contains(other));
        if (ReferenceEquals(Active, document))
        {
            Active = null;
            if (VisibleDocuments.LastOrDefault() is { } next)
            {
                Activate(next);
            }
            else
            {
                m_application.UserInterface.ActivateEnvironment("ZeroDoc");
            }
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public IEnumerator GetEnumerator() => m_documents.ToList().GetEnumerator();
}

/// <summary>What part, assembly and drawing documents share.</summary>
public abstract class HostDocument : _Document, IPropertyOwner
{
    private bool m_loading;

    protected HostDocument(HostApplication application, DocumentTypeEnum documentType, string subType)
    {
        Application = application;
        DocumentType = documentType;
        SubType = subType;
        InternalName = Guid.NewGuid().ToString("B").ToUpperInvariant();
        PropertySets = new HostPropertySets(this);
        Units = new HostUnitsOfMeasure(this);
        SelectionSet = new HostSelectSet();
        Highlights = new HostHighlightSets();
    }

    public HostApplication Application { get; }

    public ObjectTypeEnum Type => HostErrors.Named<ObjectTypeEnum>("k" + SampleFormat.KindName(DocumentType) + "DocumentObject");

    // Document declares vtable-gap placeholder methods. The compiler hides them from this assembly (so they can't be
    // implemented explicitly) but the runtime still wants an implementation: public virtual methods of the same name
    // and signature are matched to them by name when the type loads.
    public virtual void _VtblGap1_1()
    {
    }

    public virtual void _VtblGap2_11()
    {
    }

    public virtual void _VtblGap3_35()
    {
    }

    public DocumentTypeEnum DocumentType { get; }

    /// <summary>The stand-in's sub-type: "" or "SheetMetal" for parts, "" or "Weldment" for assemblies.</summary>
    public string SubType { get; }

    /// <summary>The ribbon (and environment) this kind of document uses.</summary>
    public string RibbonName => SampleFormat.KindName(DocumentType);

    /// <summary>Full path; empty for a new document never saved.</summary>
    public string FullFileName { get; set; } = string.Empty;

    public string FullDocumentName => FullFileName;

    private string? m_displayName;

    public string DisplayName
    {
        get => m_displayName ?? Path.GetFileName(FullFileName);
        set => m_displayName = string.IsNullOrEmpty(value) ? null : value;
    }

    public string InternalName { get; internal set; }

    public bool Dirty { get; set; }

    /// <summary>True after a change the document has not recomputed (Update clears it).</summary>
    public bool RequiresUpdate { get; set; }

    /// <summary>Shown in a window (false for documents only loaded as references).</summary>
    public bool Visible { get; internal set; }

    /// <summary>Read-only on disk.</summary>
    public bool ReadOnly => FullFileName.Length > 0 && File.Exists(FullFileName) && new FileInfo(FullFileName).IsReadOnly;

    public Inventor.Application Parent => Application;

    public HostPropertySets PropertySets { get; }

    PropertySets Document.PropertySets => PropertySets;

    public HostUnitsOfMeasure Units { get; }

    public UnitsOfMeasure UnitsOfMeasure => Units;

    public HostSelectSet SelectionSet { get; }

    public SelectSet SelectSet => SelectionSet;

    public HostHighlightSets Highlights { get; }

    public HighlightSets HighlightSets => Highlights;

    /// <summary>Read late-bound by the add-in's Hover command.</summary>
    public SelectionPriorityEnum SelectionPriority { get; set; }

    public ReferenceKeyManager ReferenceKeyManager =>
        throw new NotSupportedException("The stand-in host has no reference keys (ReferenceKeyManager).");

    /// <summary>The stand-in documents carry no preview picture.</summary>
    public stdole.IPictureDisp Thumbnail => null!;

    /// <summary>The documents this one uses directly (occurrence or view models), 1-based; read late-bound.</summary>
    public HostList<Document> ReferencedDocuments => new(DirectReferences().Distinct());

    public HighlightSet CreateHighlightSet() => Highlights.Add();

    public void Activate() => Application.Documents.Activate(this);

    /// <summary>Recomputes: clears RequiresUpdate and announces the change.</summary>
    public void Update()
    {
        foreach (HostDocument referenced in DirectReferences().OfType<HostDocument>().Distinct().Where(d => d.RequiresUpdate))
        {
            referenced.Update();
        }

        if (RequiresUpdate)
        {
            RequiresUpdate = false;
            RaiseChange();
        }
    }

    /// <summary>Writes the document (and any changed document it uses, at any depth) to its file, with OnSaveDocument before and after.</summary>
    public void Save()
    {
        if (FullFileName.Length == 0)
        {
            throw HostErrors.Failed($"{DisplayName} has no file name yet: use SaveAs.");
        }

        SaveChangedReferences();

        if (Application.Events.RaiseSaveDocument(this, EventTimingEnum.kBefore) == HandlingCodeEnum.kEventCanceled)
        {
            return;
        }

        Write(FullFileName);
        Dirty = false;
        Application.Events.RaiseSaveDocument(this, EventTimingEnum.kAfter);
    }

    private void SaveChangedReferences()
    {
        foreach (HostDocument referenced in DirectReferences().OfType<HostDocument>().Distinct().Where(d => d.FullFileName.Length > 0))
        {
            if (referenced.Dirty)
            {
                referenced.Save();
            }
            else
            {
                referenced.SaveChangedReferences();
            }
        }
    }

    /// <summary>SaveCopyAs writes a copy and keeps this document's name; otherwise the document takes the new name.</summary>
    public void SaveAs(string FileName, bool SaveCopyAs)
    {
        string full = Path.GetFullPath(FileName);
        if (SaveCopyAs)
        {
            Write(full);
            return;
        }

        FullFileName = full;
        m_displayName = null;
        Save();
    }

    /// <summary>Closes the document; unless SkipSave, a changed document with a file name is saved first.</summary>
    public void Close(bool SkipSave = false)
    {
        if (!SkipSave && Dirty && FullFileName.Length > 0)
        {
            Save();
        }

        Application.Documents.Close(this);
    }

    /// <summary>Marks a change: Dirty, RequiresUpdate, and OnDocumentChange (not while loading).</summary>
    internal void MarkChanged(bool requiresUpdate = false)
    {
        if (m_loading)
        {
            return;
        }

        Dirty = true;
        RequiresUpdate |= requiresUpdate;
        RaiseChange();
    }

    void IPropertyOwner.OnPropertyChanged(HostProperty? property) => MarkChanged();

    private void RaiseChange()
    {
        if (Application.TransactionManager is HostTransactionManager { CurrentTransaction: null })
        {
            Application.Events.RaiseDocumentChange(this, EventTimingEnum.kAfter,
                HostErrors.NamedOr("kFilePropertyEditCmdType", CommandTypesEnum.kShapeEditCmdType));
        }
    }

    /// <summary>The documents this one uses directly.</summary>
    protected internal abstract IEnumerable<Document> DirectReferences();

    internal void CollectReferences(HashSet<HostDocument> found)
    {
        foreach (HostDocument referenced in DirectReferences().OfType<HostDocument>())
        {
            if (found.Add(referenced))
            {
                referenced.CollectReferences(found);
            }
        }
    }

    /// <summary>Reads the kind-specific part of a sample file (the common part is already read).</summary>
    protected internal abstract void ReadBody(XElement root, string folder);

    /// <summary>Writes the kind-specific part of a sample file.</summary>
    protected internal abstract void WriteBody(XElement root, string folder);

    internal void Load(Action read)
    {
        m_loading = true;
        try
        {
            read();
        }
        finally
        {
            m_loading = false;
        }

        Dirty = false;
        RequiresUpdate = false;
    }

    private void Write(string path) => SampleFormat.Write(this, path);

    public override string ToString() => DisplayName;
}

public class HostSelectSet : SelectSet
{
    private readonly List<object> m_items = new();

    public int Count => m_items.Count;

    public object this[int Index] => Index >= 1 && Index <= m_items.Count
        ? m_items[Index - 1]
        : throw HostErrors.InvalidArgument($"Index {Index} is outside 1..{m_items.Count}.");

    public void Select(object Entity)
    {
        if (Entity != null && !m_items.Contains(Entity))
        {
            m_items.Add(Entity);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Remove(object Entity)
    {
        if (m_items.Remove(Entity))
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool Contains(object Entity) => m_items.Contains(Entity);

    public void Clear()
    {
        if (m_items.Count > 0)
        {
            m_items.Clear();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Raised when the selection changes, so a view can redraw.</summary>
    public event EventHandler? Changed;

    public IEnumerator GetEnumerator() => m_items.ToList().GetEnumerator();
}

public class HostHighlightSets : HighlightSets
{
    internal readonly List<HostHighlightSet> Items = new();

    public HighlightSet Add()
    {
        var set = new HostHighlightSet(this);
        Items.Add(set);
        return set;
    }

    internal void Remove(HostHighlightSet set) => Items.Remove(set);

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
}

public class HostHighlightSet : HighlightSet
{
    private readonly HostHighlightSets m_owner;
    private readonly List<object> m_items = new();

    internal HostHighlightSet(HostHighlightSets owner)
    {
        m_owner = owner;
    }

    /// <summary>The highlight colour (the host's default is a light blue until set).</summary>
    public Inventor.Color Color { get; set; } = new HostColor(80, 160, 255);

    public bool IsDeleted { get; private set; }

    public void AddItem(object Entity)
    {
        if (IsDeleted)
        {
            throw HostErrors.Failed("The highlight set was deleted.");
        }

        if (!m_items.Contains(Entity))
        {
            m_items.Add(Entity);
        }
    }

    public void Clear() => m_items.Clear();

    public void Delete()
    {
        m_items.Clear();
        IsDeleted = true;
        m_owner.Remove(this);
    }

    public IEnumerator GetEnumerator() => m_items.ToList().GetEnumerator();
}
