// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's assembly documents:
// the assembly and weldment component definitions, occurrences (first level, and sub-occurrences seen through a
// parent, with placement matrices), virtual components with their own property sets, mass (sum of the
// unsuppressed components), range box, origin work planes, and geometry intents. Adding, replacing and deleting
// occurrences is undone by an aborted transaction. Constraints and joints are in Constraints.cs, ray casts through
// the occurrences in Geometry.cs, the BOM in Bom.cs.
using System.Collections;
using System.Xml.Linq;
using Inventor;

namespace StandInHost;

public class HostAssemblyDocument : HostDocument, AssemblyDocument
{
    internal HostAssemblyDocument(HostApplication application, string subType)
        : base(application, DocumentTypeEnum.kAssemblyDocumentObject, subType)
    {
        Definition = subType == "Weldment"
            ? new HostWeldmentComponentDefinition(this)
            : new HostAssemblyComponentDefinition(this);
        SelectionPriority = SelectionPriorityEnum.kComponentSelectionPriority;
    }

    /// <summary>AssemblyDocument's vtable-gap placeholder (see HostDocument._VtblGap1_1).</summary>
    public virtual void _VtblGap1_120()
    {
    }

    public HostAssemblyComponentDefinition Definition { get; }

    public AssemblyComponentDefinition ComponentDefinition => Definition;

    protected internal override IEnumerable<Document> DirectReferences() =>
        Definition.Natives.Select(occurrence => occurrence.Definition).OfType<HostPartComponentDefinition>().Select(d => (Document)d.Document)
            .Concat(Definition.Natives.Select(occurrence => occurrence.Definition).OfType<HostAssemblyComponentDefinition>().Select(d => (Document)d.Document));

    protected internal override void ReadBody(XElement root, string folder)
    {
        using IDisposable reading = Definition.Transactions.Suspend();
        XElement assembly = root.Element("Assembly") ?? new XElement("Assembly");
        Definition.BOMStructure = BomStructures.FromName((string?)assembly.Attribute("bomStructure") ?? "Normal");
        Definition.MassProperties.Override = (double?)assembly.Attribute("massOverride");
        foreach (XElement element in assembly.Elements().Where(e => e.Name == "Occurrence" || e.Name == "VirtualComponent"))
        {
            string name = (string?)element.Attribute("name") ?? throw HostErrors.Failed($"{FullFileName}: a component has no name.");
            HostOccurrence occurrence;
            if (element.Name == "Occurrence")
            {
                string file = (string?)element.Attribute("file") ?? throw HostErrors.Failed($"{FullFileName}: '{name}' has no file.");
                var document = (HostDocument)Application.Documents.Open(Path.Combine(folder, file), OpenVisible: false);
                occurrence = Definition.AddNative(name, SampleFormat.DefinitionOf(document), SampleFormat.ReadMatrix(element));
            }
            else if (element.Name == "VirtualComponent")
            {
                var virtualDefinition = new HostVirtualComponentDefinition(this, (string?)element.Attribute("displayName") ?? name);
                virtualDefinition.BOMStructure = BomStructures.FromName((string?)element.Attribute("bomStructure") ?? "Normal");
                virtualDefinition.MassProperties.Override = (double?)element.Attribute("mass") ?? 0.0;
                SampleFormat.ReadPropertySets(element, virtualDefinition.PropertySets);
                occurrence = Definition.AddNative(name, virtualDefinition, SampleFormat.ReadMatrix(element));
            }
            else
            {
                continue;
            }

            occurrence.m_suppressed = (bool?)element.Attribute("suppressed") ?? false;
            occurrence.Visible = (bool?)element.Attribute("visible") ?? true;
        }

        SampleFormat.ReadParameters(assembly, Definition.AllParameters);
        foreach (XElement element in assembly.Elements("Constraint"))
        {
            Definition.AllConstraints.Read(element);
        }

        foreach (XElement element in assembly.Elements("Joint"))
        {
            Definition.AllJoints.Read(element);
        }
    }

    protected internal override void WriteBody(XElement root, string folder)
    {
        var assembly = new XElement("Assembly", new XAttribute("bomStructure", BomStructures.ToName(Definition.BOMStructure)));
        if (Definition.MassProperties.Override is { } massOverride)
        {
            assembly.Add(new XAttribute("massOverride", massOverride));
        }

        foreach (HostOccurrence occurrence in Definition.Natives)
        {
            XElement element;
            if (occurrence.Definition is HostVirtualComponentDefinition virtualDefinition)
            {
                element = new XElement("VirtualComponent", new XAttribute("name", occurrence.Name),
                    new XAttribute("displayName", virtualDefinition.DisplayName),
                    new XAttribute("bomStructure", BomStructures.ToName(virtualDefinition.BOMStructure)),
                    new XAttribute("mass", virtualDefinition.MassProperties.Mass));
                SampleFormat.WriteMatrix(element, occurrence.Transformation);
                SampleFormat.WritePropertySets(element, virtualDefinition.PropertySets);
            }
            else
            {
                var document = (HostDocument)occurrence.Definition.Document;
                element = new XElement("Occurrence", new XAttribute("name", occurrence.Name),
                    new XAttribute("file", SampleFormat.RelativePath(folder, document.FullFileName)));
                SampleFormat.WriteMatrix(element, occurrence.Transformation);
            }

            if (occurrence.Suppressed)
            {
                element.Add(new XAttribute("suppressed", true));
            }

            if (!occurrence.Visible)
            {
                element.Add(new XAttribute("visible", false));
            }

            assembly.Add(element);
        }

        SampleFormat.WriteParameters(assembly, Definition.AllParameters);
        Definition.AllConstraints.Write(assembly);
        Definition.AllJoints.Write(assembly);
        root.Add(assembly);
    }
}

public class HostAssemblyComponentDefinition : AssemblyComponentDefinition
{
    private BOMStructureEnum m_bomStructure;
    private HostBOM? m_bom;

    internal HostAssemblyComponentDefinition(HostAssemblyDocument document)
    {
        AssemblyDocument = document;
        AllOccurrences = new HostOccurrences(this);
        AllParameters = new HostParameters(document);
        MassProperties = new HostMassProperties(ComputeMass, ComputeVolume, () => document.MarkChanged());
        m_bomStructure = BomStructures.FromName("Normal");
        AllConstraints = new HostAssemblyConstraints(this);
        AllJoints = new HostAssemblyJoints(this);
        OriginPlanes = new HostWorkPlanes(this);
    }

    public HostAssemblyDocument AssemblyDocument { get; }

    /// <summary>Where undoable changes are recorded.</summary>
    internal HostTransactionManager Transactions => (HostTransactionManager)AssemblyDocument.Application.TransactionManager;

    public Document Document => AssemblyDocument;

    internal List<HostOccurrence> Natives => AllOccurrences.Items;

    public HostOccurrences AllOccurrences { get; }

    public ComponentOccurrences Occurrences => AllOccurrences;

    public HostParameters AllParameters { get; }

    public Parameters Parameters => AllParameters;

    public HostMassProperties MassProperties { get; }

    public BOMStructureEnum BOMStructure
    {
        get => m_bomStructure;
        set
        {
            m_bomStructure = value;
            AssemblyDocument.MarkChanged();
        }
    }

    /// <summary>The box around every unsuppressed component, in this assembly's coordinates; null when empty.</summary>
    public Box RangeBox
    {
        get
        {
            HostBox? box = null;
            foreach (HostOccurrence occurrence in Natives.Where(o => !o.Suppressed))
            {
                if (occurrence.RangeBox is HostBox part)
                {
                    if (box == null)
                    {
                        box = (HostBox)part.Copy();
                    }
                    else
                    {
                        box.Extend(part.MinPoint);
                        box.Extend(part.MaxPoint);
                    }
                }
            }

            return box!;
        }
    }

    public HostAssemblyConstraints AllConstraints { get; }

    public AssemblyConstraints Constraints => AllConstraints;

    public HostAssemblyJoints AllJoints { get; }

    public AssemblyJoints Joints => AllJoints;

    /// <summary>The assembly's origin planes (read late-bound; the declarations give assemblies no WorkPlanes).</summary>
    public HostWorkPlanes OriginPlanes { get; }

    public WorkPlanes WorkPlanes => OriginPlanes;

    /// <summary>The assembly's bill of materials (see Bom.cs); its views are off until enabled, as in the host.</summary>
    public HostBOM BillOfMaterials => m_bom ??= new HostBOM(this);

    public BOM BOM => BillOfMaterials;

    /// <summary>Geometry in this assembly's context (see Constraints.cs) with an optional intent.</summary>
    public GeometryIntent CreateGeometryIntent(object Geometry, object Intent = null!)
    {
        AssemblyGeometry.OccurrenceOf(this, Geometry, "CreateGeometryIntent");
        return new HostGeometryIntent(Geometry, Intent);
    }

    /// <summary>
    /// Face proxies of the part bodies the ray meets (through every unsuppressed occurrence at any depth, placed by its
    /// transform; ContainingOccurrence is the part's occurrence), nearest first, with the points in this assembly's
    /// coordinates.
    /// </summary>
    public void FindUsingRay(Point RayStartPoint, UnitVector RayDirection, double Radius, out ObjectsEnumerator FoundEntities,
        out ObjectsEnumerator LocationPoints, bool FindFirstOnly = false) =>
        HostRayCast.FindInAssembly(this, RayStartPoint, RayDirection, FindFirstOnly, out FoundEntities, out LocationPoints);

    internal HostOccurrence AddNative(string name, ComponentDefinition definition, HostMatrix transformation)
    {
        if (Natives.Any(occurrence => string.Equals(occurrence.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            throw HostErrors.InvalidArgument($"{AssemblyDocument.DisplayName} already has a component '{name}'.");
        }

        if (definition is HostAssemblyComponentDefinition sub && (ReferenceEquals(sub, this) || sub.Uses(this)))
        {
            throw HostErrors.InvalidArgument($"{AssemblyDocument.DisplayName} cannot contain itself.");
        }

        var occurrence = new HostOccurrence(this, name, definition, transformation);
        Natives.Add(occurrence);
        Transactions.Record($"add {name}", () => Natives.Remove(occurrence));
        return occurrence;
    }

    private bool Uses(HostAssemblyComponentDefinition other) =>
        Natives.Select(o => o.Definition).OfType<HostAssemblyComponentDefinition>().Any(d => ReferenceEquals(d, other) || d.Uses(other));

    private double ComputeMass() =>
        Natives.Where(o => !o.Suppressed && !IsReference(o.Definition)).Sum(o => MassOf(o.Definition));

    private double ComputeVolume() =>
        Natives.Where(o => !o.Suppressed && !IsReference(o.Definition)).Sum(o => o.Definition switch
        {
            HostPartComponentDefinition part => part.Volume,
            HostAssemblyComponentDefinition assembly => assembly.MassProperties.Volume,
            _ => 0,
        });

    internal static double MassOf(ComponentDefinition definition) => definition switch
    {
        HostPartComponentDefinition part => part.MassProperties.Mass,
        HostAssemblyComponentDefinition assembly => assembly.MassProperties.Mass,
        HostVirtualComponentDefinition virtualDefinition => virtualDefinition.MassProperties.Mass,
        _ => 0,
    };

    private static bool IsReference(ComponentDefinition definition) => definition switch
    {
        HostPartComponentDefinition part => BomStructures.ToName(part.BOMStructure) == "Reference",
        HostAssemblyComponentDefinition assembly => BomStructures.ToName(assembly.BOMStructure) == "Reference",
        HostVirtualComponentDefinition virtualDefinition => BomStructures.ToName(virtualDefinition.BOMStructure) == "Reference",
        _ => false,
    };
}

public class HostWeldmentComponentDefinition : HostAssemblyComponentDefinition, WeldmentComponentDefinition
{
    internal HostWeldmentComponentDefinition(HostAssemblyDocument document)
        : base(document)
    {
    }
}

/// <summary>An assembly's first-level occurrences, 1-based.</summary>
public class HostOccurrences : ComponentOccurrences
{
    private readonly HostAssemblyComponentDefinition m_definition;
    internal readonly List<HostOccurrence> Items = new();

    internal HostOccurrences(HostAssemblyComponentDefinition definition)
    {
        m_definition = definition;
    }

    public int Count => Items.Count;

    public ComponentOccurrence this[int Index] => Index >= 1 && Index <= Items.Count
        ? Items[Index - 1]
        : throw HostErrors.InvalidArgument($"Index {Index} is outside 1..{Items.Count}.");

    /// <summary>By name; throws when missing.</summary>
    public ComponentOccurrence ItemByName(string Name) => HostErrors.Find(Items, Name, occurrence => occurrence.Name, "Occurrences");

    /// <summary>Places another instance of a part, assembly or virtual definition; named "&lt;base name&gt;:&lt;n&gt;".</summary>
    public ComponentOccurrence AddByComponentDefinition(ComponentDefinition CompDef, Matrix Position)
    {
        string baseName = CompDef is HostVirtualComponentDefinition virtualDefinition
            ? virtualDefinition.DisplayName
            : Path.GetFileNameWithoutExtension(((HostDocument)CompDef.Document).DisplayName);
        HostOccurrence occurrence = m_definition.AddNative(NextName(baseName), CompDef, new HostMatrix(HostMatrix.Cells(Position)));
        m_definition.AssemblyDocument.MarkChanged(requiresUpdate: true);
        return occurrence;
    }

    internal string NextName(string baseName)
    {
        int number = 1;
        while (Items.Any(occurrence => string.Equals(occurrence.Name, baseName + ":" + number, StringComparison.OrdinalIgnoreCase)))
        {
            number++;
        }

        return baseName + ":" + number;
    }

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
}

/// <summary>
/// A component occurrence. A native one lives in its own assembly; one reached through SubOccurrences is seen
/// through its ParentOccurrence (placement composed with the parent's), and its NativeObject is the native one.
/// </summary>
public class HostOccurrence : ComponentOccurrence
{
    private readonly HostAssemblyComponentDefinition? m_owner;
    private readonly HostOccurrence? m_native;
    private readonly Dictionary<HostOccurrence, HostOccurrence> m_subOccurrences = new();
    private ComponentDefinition m_definition = null!;
    private string m_name = string.Empty;
    private HostMatrix m_transformation = new();
    internal bool m_suppressed;
    private bool m_visible = true;

    internal HostOccurrence(HostAssemblyComponentDefinition owner, string name, ComponentDefinition definition, HostMatrix transformation)
    {
        m_owner = owner;
        m_name = name;
        m_definition = definition;
        m_transformation = transformation;
    }

    private HostOccurrence(HostOccurrence native, HostOccurrence parent)
    {
        m_native = native;
        Parent = parent;
    }

    /// <summary>The occurrence in its own assembly (this one, unless it is seen through a parent).</summary>
    public HostOccurrence Native => m_native ?? this;

    public bool IsProxy => m_native != null;

    private HostOccurrence? Parent { get; }

    public ComponentOccurrence ParentOccurrence => Parent!;

    /// <summary>Read late-bound: the native occurrence of one seen through a parent (null for a native one).</summary>
    public object NativeObject => m_native!;

    /// <summary>Read late-bound: the occurrence this one is seen through.</summary>
    public object ContainingOccurrence => Parent!;

    /// <summary>The assembly the native occurrence belongs to.</summary>
    public HostAssemblyDocument OwnerDocument => Native.m_owner!.AssemblyDocument;

    public ComponentDefinition Definition => Native.m_definition;

    /// <summary>The definition's document (for a virtual component, the assembly holding it).</summary>
    public Document Document => Definition.Document;

    public DocumentTypeEnum DefinitionDocumentType => Definition is HostVirtualComponentDefinition
        ? DocumentTypeEnum.kUnknownDocumentObject
        : Definition.Document.DocumentType;

    public string Name
    {
        get => Native.m_name;
        set
        {
            HostOccurrence native = Native;
            if (native.m_owner!.Natives.Any(o => !ReferenceEquals(o, native) && string.Equals(o.Name, value, StringComparison.OrdinalIgnoreCase)))
            {
                throw HostErrors.InvalidArgument($"Another component is already named '{value}'.");
            }

            native.m_name = value;
            OwnerDocument.MarkChanged();
        }
    }

    public bool Suppressed => Native.m_suppressed || (Parent?.Suppressed ?? false);

    public bool Visible
    {
        get => Native.m_visible && (Parent?.Visible ?? true);
        set
        {
            Native.m_visible = value;
            OwnerDocument.MarkChanged();
        }
    }

    /// <summary>Placement in the top assembly's coordinates (the parent's placement applied to the native one).</summary>
    public Matrix Transformation
    {
        get
        {
            var matrix = (HostMatrix)Native.m_transformation.Copy();
            if (Parent != null)
            {
                matrix.TransformBy(Parent.Transformation);
            }

            return matrix;
        }
    }

    /// <summary>The component's box in the top assembly's coordinates; null for a virtual component.</summary>
    public Box RangeBox
    {
        get
        {
            if (Definition is not (HostPartComponentDefinition or HostAssemblyComponentDefinition))
            {
                return null!;
            }

            Box? local = Definition is HostPartComponentDefinition part ? part.RangeBox : ((HostAssemblyComponentDefinition)Definition).RangeBox;
            if (local == null)
            {
                return null!;
            }

            HostBox? box = null;
            Matrix placement = Transformation;
            foreach (double x in new[] { local.MinPoint.X, local.MaxPoint.X })
            foreach (double y in new[] { local.MinPoint.Y, local.MaxPoint.Y })
            foreach (double z in new[] { local.MinPoint.Z, local.MaxPoint.Z })
            {
                var corner = new HostPoint(x, y, z);
                corner.TransformBy(placement);
                if (box == null)
                {
                    box = new HostBox(corner.Copy(), corner.Copy());
                }
                else
                {
                    box.Extend(corner);
                }
            }

            return box!;
        }
    }

    /// <summary>The occurrences of a sub-assembly, seen through this occurrence; empty for a part.</summary>
    public ComponentOccurrencesEnumerator SubOccurrences
    {
        get
        {
            var list = new HostOccurrencesEnumerator();
            if (Definition is HostAssemblyComponentDefinition assembly)
            {
                foreach (HostOccurrence native in assembly.Natives)
                {
                    if (!m_subOccurrences.TryGetValue(native, out HostOccurrence? seen))
                    {
                        seen = new HostOccurrence(native, this);
                        m_subOccurrences[native] = seen;
                    }

                    list.Items.Add(seen);
                }
            }

            return list;
        }
    }

    public DocumentDescriptor ReferencedDocumentDescriptor => Definition is HostVirtualComponentDefinition
        ? null!
        : new HostDocumentDescriptor((HostDocument)Definition.Document, path => Replace(path, ReplaceAll: false));

    /// <summary>Puts another file in this component's place (in every component of the same file when ReplaceAll).</summary>
    public void Replace(string FileName, bool ReplaceAll)
    {
        HostOccurrence native = Native;
        HostAssemblyComponentDefinition owner = native.m_owner!;
        var document = (HostDocument)owner.AssemblyDocument.Application.Documents.Open(FileName, OpenVisible: false);
        ComponentDefinition replacement = SampleFormat.DefinitionOf(document);
        ComponentDefinition old = native.m_definition;
        foreach (HostOccurrence occurrence in ReplaceAll ? owner.Natives.Where(o => ReferenceEquals(o.m_definition, old)).ToList() : new List<HostOccurrence> { native })
        {
            string oldName = occurrence.m_name;
            owner.Transactions.Record($"replace {oldName}", () =>
            {
                occurrence.m_definition = old;
                occurrence.m_name = oldName;
                occurrence.m_subOccurrences.Clear();
            });
            string oldBase = old is HostVirtualComponentDefinition ? string.Empty : Path.GetFileNameWithoutExtension(((HostDocument)old.Document).DisplayName) + ":";
            occurrence.m_definition = replacement;
            occurrence.m_subOccurrences.Clear();
            if (oldBase.Length > 1 && occurrence.m_name.StartsWith(oldBase, StringComparison.Ordinal))
            {
                occurrence.m_name = owner.AllOccurrences.NextName(Path.GetFileNameWithoutExtension(document.DisplayName));
            }
        }

        owner.AssemblyDocument.MarkChanged(requiresUpdate: true);
    }

    /// <summary>A part's face, body or work plane seen through this occurrence (in the top assembly's coordinates).</summary>
    public void CreateGeometryProxy(object Geometry, out object Result)
    {
        HostPartComponentDefinition? part = Definition as HostPartComponentDefinition;
        // Only a face, the body or a work plane of this occurrence's own part gets a proxy here.
        // Any other object, such as an edge or a vertex, or a proxy from a sub-assembly
        // occurrence, throws. The host's CreateGeometryProxy also makes proxies of those objects.
        Result = Geometry switch
        {
            HostFace face when part != null && ReferenceEquals(face.Body, part.Body) => new HostFaceProxy(face, this),
            HostSurfaceBody body when part != null && ReferenceEquals(body, part.Body) => new HostSurfaceBodyProxy(body, this),
            HostWorkPlane plane when part != null && ReferenceEquals(plane.Owner, part) => new HostWorkPlaneProxy(plane, this),
            _ => throw HostErrors.InvalidArgument($"{Name}: CreateGeometryProxy takes a face, body or work plane of this component's part."),
        };
    }

    public override string ToString() => Parent == null ? Name : Parent + "/" + Name;
}

public class HostOccurrencesEnumerator : HostList<ComponentOccurrence>, ComponentOccurrencesEnumerator
{
}

/// <summary>A virtual component: no file of its own; its properties are stored in the assembly that holds it.</summary>
public class HostVirtualComponentDefinition : ComponentDefinition, VirtualComponentDefinition, IPropertyOwner
{
    private string m_displayName;
    private BOMStructureEnum m_bomStructure;

    internal HostVirtualComponentDefinition(HostAssemblyDocument assembly, string displayName)
    {
        Assembly = assembly;
        m_displayName = displayName;
        PropertySets = new HostPropertySets(this);
        MassProperties = new HostMassProperties(() => 0.0, () => 0.0, () => assembly.MarkChanged());
        m_bomStructure = BomStructures.FromName("Normal");
        ((HostPropertySet)PropertySets[HostPropertySets.DesignTracking]).Find("Part Number")!.Load(displayName, null);
    }

    public HostAssemblyDocument Assembly { get; }

    /// <summary>The assembly that holds the virtual component.</summary>
    public Document Document => Assembly;

    object VirtualComponentDefinition.Document => Assembly;

    public string DisplayName
    {
        get => m_displayName;
        set
        {
            m_displayName = value;
            Assembly.MarkChanged();
        }
    }

    public HostPropertySets PropertySets { get; }

    PropertySets VirtualComponentDefinition.PropertySets => PropertySets;

    /// <summary>A virtual component's mass is what was entered for it (stored as an override).</summary>
    public HostMassProperties MassProperties { get; }

    public BOMStructureEnum BOMStructure
    {
        get => m_bomStructure;
        set
        {
            m_bomStructure = value;
            Assembly.MarkChanged();
        }
    }

    void IPropertyOwner.OnPropertyChanged(HostProperty? property) => Assembly.MarkChanged();

    public override string ToString() => DisplayName + " (virtual)";
}
