// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's part documents: the
// part and sheet metal component definitions (a box of a given size in cm, from the part origin to (x, y, z)),
// material, BOM structure, mass properties (volume x material density, or an override), parameters, the flat pattern
// of a sheet metal part (its box's X by Y) and origin work planes. The box's body, faces and ray casts are in Geometry.cs.
using System.Xml.Linq;
using Inventor;

namespace StandInHost;

/// <summary>BOM structures by name ("Normal" is kNormalBOMStructure). Should the declared enum lack a member, the
/// stand-in numbers it by its place in Names.</summary>
public static class BomStructures
{
    public static readonly string[] Names = { "Default", "Normal", "Phantom", "Reference", "Purchased", "Inseparable", "Varies" };

    public static BOMStructureEnum FromName(string? name)
    {
        int index = Array.FindIndex(Names, n => string.Equals(n, name?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            throw HostErrors.InvalidArgument($"Unknown BOM structure '{name}'.");
        }

        return HostErrors.NamedOr("k" + Names[index] + "BOMStructure", (BOMStructureEnum)index);
    }

    public static string ToName(BOMStructureEnum value)
    {
        string text = value.ToString();
        if (text.StartsWith("k", StringComparison.Ordinal) && text.EndsWith("BOMStructure", StringComparison.Ordinal))
        {
            return text.Substring(1, text.Length - 1 - "BOMStructure".Length);
        }

        int index = (int)value;
        return index >= 0 && index < Names.Length ? Names[index] : text;
    }
}

/// <summary>Mass properties, read late-bound by the add-in: Mass in kg, MassOverridden.</summary>
public class HostMassProperties
{
    private readonly Func<double> m_mass;
    private readonly Func<double> m_volume;
    private readonly Action m_changed;
    private double? m_override;

    internal HostMassProperties(Func<double> mass, Func<double> volume, Action changed)
    {
        m_mass = mass;
        m_volume = volume;
        m_changed = changed;
    }

    /// <summary>Kilograms: the computed mass, or the override once one is set.</summary>
    public double Mass
    {
        get => m_override ?? m_mass();
        set
        {
            m_override = value;
            m_changed();
        }
    }

    public bool MassOverridden
    {
        get => m_override.HasValue;
        set
        {
            if (!value && m_override.HasValue)
            {
                m_override = null;
                m_changed();
            }
            else if (value && !m_override.HasValue)
            {
                Mass = m_mass();
            }
        }
    }

    /// <summary>Cubic centimetres.</summary>
    public double Volume => m_volume();

    internal double? Override
    {
        get => m_override;
        set => m_override = value;
    }
}

public class HostPartDocument : HostDocument, PartDocument
{
    internal HostPartDocument(HostApplication application, string subType)
        : base(application, DocumentTypeEnum.kPartDocumentObject, subType)
    {
        Definition = subType == "SheetMetal"
            ? new HostSheetMetalComponentDefinition(this)
            : new HostPartComponentDefinition(this);
        SelectionPriority = SelectionPriorityEnum.kEdgeAndFaceSelectionPriority;
        Definition.SetMaterial(application.AssetLibraries.FindMaterial("Generic")!, notify: false);
    }

    public HostPartComponentDefinition Definition { get; }

    public PartComponentDefinition ComponentDefinition => Definition;

    public Asset ActiveMaterial
    {
        get => Definition.MaterialAsset;
        set => Definition.SetMaterial((HostMaterialAsset)value, notify: true);
    }

    protected internal override IEnumerable<Document> DirectReferences() => Enumerable.Empty<Document>();

    protected internal override void ReadBody(XElement root, string folder)
    {
        XElement part = root.Element("Part") ?? new XElement("Part");
        HostPartComponentDefinition definition = Definition;
        definition.BOMStructure = BomStructures.FromName((string?)part.Attribute("bomStructure") ?? "Normal");
        definition.IsContentMember = (bool?)part.Attribute("contentMember") ?? false;
        string materialName = (string?)part.Attribute("material") ?? "Generic";
        HostMaterialAsset material = Application.AssetLibraries.FindMaterial(materialName, (string?)part.Attribute("library"))
            ?? throw HostErrors.Failed($"{FullFileName}: no material '{materialName}' in the material libraries.");
        definition.SetMaterial(material, notify: false);
        XElement? box = part.Element("Box");
        definition.BoxSize = new HostVector(SampleFormat.Number(box, "x", 1), SampleFormat.Number(box, "y", 1), SampleFormat.Number(box, "z", 1));
        definition.MassProperties.Override = (double?)part.Attribute("massOverride");
        if (definition is HostSheetMetalComponentDefinition sheetMetal)
        {
            XElement? sheet = part.Element("SheetMetal");
            sheetMetal.HasFlatPattern = (bool?)sheet?.Attribute("flatPattern") ?? true;
            sheetMetal.CreateThickness((string?)sheet?.Attribute("thickness") ?? (definition.BoxSize.Z * 10).ToString(System.Globalization.CultureInfo.InvariantCulture) + " mm");
        }

        SampleFormat.ReadParameters(part, definition.AllParameters);
    }

    protected internal override void WriteBody(XElement root, string folder)
    {
        HostPartComponentDefinition definition = Definition;
        var part = new XElement("Part",
            new XAttribute("bomStructure", BomStructures.ToName(definition.BOMStructure)),
            new XAttribute("material", definition.MaterialAsset.DisplayName),
            new XAttribute("library", definition.MaterialAsset.Library.DisplayName));
        if (definition.IsContentMember)
        {
            part.Add(new XAttribute("contentMember", true));
        }

        if (definition.MassProperties.Override is { } massOverride)
        {
            part.Add(new XAttribute("massOverride", massOverride));
        }

        part.Add(new XElement("Box",
            new XAttribute("x", definition.BoxSize.X), new XAttribute("y", definition.BoxSize.Y), new XAttribute("z", definition.BoxSize.Z)));
        if (definition is HostSheetMetalComponentDefinition sheetMetal)
        {
            part.Add(new XElement("SheetMetal",
                new XAttribute("thickness", sheetMetal.Thickness.Expression),
                new XAttribute("flatPattern", sheetMetal.HasFlatPattern)));
        }

        SampleFormat.WriteParameters(part, definition.AllParameters);
        root.Add(part);
    }
}

public class HostPartComponentDefinition : PartComponentDefinition
{
    private HostVector m_boxSize = new(1, 1, 1);
    private BOMStructureEnum m_bomStructure;
    private HostMaterialAsset m_material = null!;
    private HostSurfaceBody? m_body;
    private HostWorkPlanes? m_planes;

    internal HostPartComponentDefinition(HostPartDocument document)
    {
        PartDocument = document;
        AllParameters = new HostParameters(document);
        MassProperties = new HostMassProperties(() => Volume * m_material.Density / 1000.0, () => Volume, () => document.MarkChanged());
        m_bomStructure = BomStructures.FromName("Normal");
    }

    public HostPartDocument PartDocument { get; }

    public Document Document => PartDocument;

    /// <summary>The part's box, in cm, from the part origin to (X, Y, Z).</summary>
    public HostVector BoxSize
    {
        get => (HostVector)m_boxSize.Copy();
        set
        {
            m_boxSize = (HostVector)value.Copy();
            PartDocument.MarkChanged(requiresUpdate: true);
        }
    }

    public double Volume => m_boxSize.X * m_boxSize.Y * m_boxSize.Z;

    public HostMassProperties MassProperties { get; }

    public HostParameters AllParameters { get; }

    public Parameters Parameters => AllParameters;

    public Box RangeBox => new HostBox(new HostPoint(), new HostPoint(m_boxSize.X, m_boxSize.Y, m_boxSize.Z));

    public BOMStructureEnum BOMStructure
    {
        get => m_bomStructure;
        set
        {
            m_bomStructure = value;
            PartDocument.MarkChanged();
        }
    }

    public bool IsContentMember { get; set; }

    public HostMaterialAsset MaterialAsset => m_material;

    public Material Material
    {
        get => m_material;
        set => SetMaterial((HostMaterialAsset)value, notify: true);
    }

    internal void SetMaterial(HostMaterialAsset material, bool notify)
    {
        m_material = material ?? throw HostErrors.InvalidArgument("A part needs a material.");
        var designTracking = (HostPropertySet)PartDocument.PropertySets[HostPropertySets.DesignTracking];
        if (notify)
        {
            designTracking.Find("Material")!.Value = material.DisplayName;
            PartDocument.MarkChanged(requiresUpdate: true);
        }
        else
        {
            designTracking.Find("Material")!.Load(material.DisplayName, null);
        }
    }

    /// <summary>The part's one solid: its box (see Geometry.cs).</summary>
    public HostSurfaceBody Body => m_body ??= new HostSurfaceBody(this);

    /// <summary>Faces the ray meets on the part's body, nearest first, with the points where it meets them.</summary>
    public void FindUsingRay(Point RayStartPoint, UnitVector RayDirection, double Radius, out ObjectsEnumerator FoundEntities,
        out ObjectsEnumerator LocationPoints, bool FindFirstOnly = false) =>
        Body.FindUsingRay(RayStartPoint, RayDirection, Radius, out FoundEntities, out LocationPoints, FindFirstOnly);

    public SurfaceBodies SurfaceBodies => new HostSurfaceBodies(new SurfaceBody[] { Body });

    /// <summary>The origin planes (see Constraints.cs); origin axes and the centre point are not modelled.</summary>
    public HostWorkPlanes OriginPlanes => m_planes ??= new HostWorkPlanes(this);

    public WorkPlanes WorkPlanes => OriginPlanes;

    public WorkAxes WorkAxes { get; } = new HostWorkAxes();

    public WorkPoints WorkPoints { get; } = new HostWorkPoints();
}

/// <summary>A sheet metal part: its Thickness parameter drives the box's Z size; the flat pattern is the box's X by Y.</summary>
public class HostSheetMetalComponentDefinition : HostPartComponentDefinition, SheetMetalComponentDefinition
{
    private HostParameter? m_thickness;

    internal HostSheetMetalComponentDefinition(HostPartDocument document)
        : base(document)
    {
        CreateThickness("1 mm");
    }

    public bool HasFlatPattern { get; set; } = true;

    public FlatPattern FlatPattern => HasFlatPattern ? new HostFlatPattern(this) : null!;

    public Parameter Thickness => m_thickness!;

    internal void CreateThickness(string expression)
    {
        if (m_thickness != null)
        {
            m_thickness.SetExpression(expression, notify: false);
            return;
        }

        m_thickness = AllParameters.AddModelParameter("Thickness", expression, PartDocument.Units.LengthUnit, value =>
        {
            HostVector size = BoxSize;
            if (Math.Abs(size.Z - value) > 1e-12)
            {
                size.Z = value;
                BoxSize = size;
            }
        });
    }
}

/// <summary>
/// Length and Width here are simply the part box's X and Y sizes, however thick the part is. The
/// host measures them from the unfolded flat pattern.
/// </summary>
public class HostFlatPattern : FlatPattern
{
    private readonly HostSheetMetalComponentDefinition m_definition;

    internal HostFlatPattern(HostSheetMetalComponentDefinition definition)
    {
        m_definition = definition;
    }

    /// <summary>Centimetres.</summary>
    public double Length => m_definition.BoxSize.X;

    public double Width => m_definition.BoxSize.Y;
}
