// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's assembly constraints and
// joints: Mate, Flush, Angle, Insert, Tangent and Symmetry constraints and assembly joints between geometry seen in
// the assembly (faces and origin work planes of first-level components through their occurrences, and the
// assembly's own origin planes), with their geometry intents, offset parameters (model parameters "d0", "d1", ...
// of the assembly), limits, names, suppression and reference keys; origin work features of parts and assemblies
// and their proxies. There is no solver: a constraint records what it ties and never moves a component.
using System.Collections;
using System.Text;
using System.Xml.Linq;
using Inventor;

namespace StandInHost;

/// <summary>Checks and names shared by constraints and joints.</summary>
internal static class AssemblyGeometry
{
    /// <summary>
    /// The first-level occurrence an entity is seen through, or null for the assembly's own work plane. Anything
    /// else (a part's own face, geometry of another assembly, a component below the first level) is refused, as the
    /// host refuses geometry that is not in the assembly's context.
    /// </summary>
    internal static HostOccurrence? OccurrenceOf(HostAssemblyComponentDefinition assembly, object? entity, string what)
    {
        switch (entity)
        {
            case HostFaceProxy face when IsFirstLevel(assembly, face.Occurrence):
                return face.Occurrence;
            case HostWorkPlaneProxy plane when IsFirstLevel(assembly, plane.Occurrence):
                return plane.Occurrence;
            case HostWorkPlane plane when ReferenceEquals(plane.Owner, assembly):
                return null;
            default:
                if (HostErrors.IsMissing(entity))
                {
                    throw HostErrors.InvalidArgument($"{what}: an entity is missing.");
                }

                throw HostErrors.InvalidArgument(
                    $"{what}: {entity} is not geometry in {assembly.AssemblyDocument.DisplayName}'s context (a face or work plane through one of its components, or one of its own work planes).");
        }
    }

    private static bool IsFirstLevel(HostAssemblyComponentDefinition assembly, HostOccurrence occurrence) =>
        !occurrence.IsProxy && assembly.Natives.Contains(occurrence);

    internal static void CheckSides(HostAssemblyComponentDefinition assembly, object? one, object? two, string what)
    {
        HostOccurrence? first = OccurrenceOf(assembly, one, what);
        HostOccurrence? second = OccurrenceOf(assembly, two, what);
        if (first != null && ReferenceEquals(first, second))
        {
            throw HostErrors.InvalidArgument($"{what}: both entities belong to {first.Name}.");
        }

        if (first == null && second == null)
        {
            throw HostErrors.InvalidArgument($"{what}: both entities belong to the assembly itself.");
        }
    }

    /// <summary>"Kind:n" with the lowest n no constraint or joint of the assembly uses.</summary>
    internal static string NextName(IEnumerable<string> used, string kind)
    {
        var names = new HashSet<string>(used, StringComparer.OrdinalIgnoreCase);
        int number = 1;
        while (names.Contains(kind + ":" + number))
        {
            number++;
        }

        return kind + ":" + number;
    }

    /// <summary>An offset as COM passes it: an expression text, a value in database units (cm or rad), a Parameter, or left out.</summary>
    internal static HostParameter Parameter(HostAssemblyComponentDefinition assembly, object? value, bool angle)
    {
        HostUnit unit = angle ? HostUnit.Find("deg")! : assembly.AssemblyDocument.Units.LengthUnit;
        string expression = value switch
        {
            string text when text.Trim().Length > 0 => text,
            Inventor.Parameter parameter => parameter.Expression,
            double or float or int or long or decimal => FormattableString.Invariant($"{Convert.ToDouble(value) / unit.Factor:R} {unit.Symbol}"),
            _ when HostErrors.IsMissing(value) => "0 " + unit.Symbol,
            _ => throw HostErrors.InvalidArgument($"'{value}' is not an offset."),
        };

        HostParameters parameters = assembly.AllParameters;
        int number = 0;
        while (parameters.All().Any(p => string.Equals(p.Name, "d" + number, StringComparison.OrdinalIgnoreCase)))
        {
            number++;
        }

        return parameters.AddModelParameter("d" + number, expression, unit);
    }

    internal static void RemoveParameter(HostParameter? parameter)
    {
        if (parameter != null)
        {
            parameter.Owner.ModelParameters.Remove(parameter);
        }
    }

    internal static void RestoreParameter(HostParameter? parameter)
    {
        if (parameter != null && !parameter.Owner.ModelParameters.Contains(parameter))
        {
            parameter.Owner.ModelParameters.Add(parameter);
        }
    }

    /// <summary>Sample format: "Occurrence name/feature" (feature: a face "+X".."-Z" or an origin plane "XY Plane"), or "XY Plane" alone for the assembly's own plane.</summary>
    internal static object Resolve(HostAssemblyComponentDefinition assembly, string reference)
    {
        int slash = reference.LastIndexOf('/');
        if (slash < 0)
        {
            return assembly.OriginPlanes.Find(reference)
                ?? throw HostErrors.Failed($"{assembly.AssemblyDocument.FullFileName}: the assembly has no work plane '{reference}'.");
        }

        string occurrenceName = reference.Substring(0, slash);
        string feature = reference.Substring(slash + 1);
        var occurrence = (HostOccurrence)assembly.AllOccurrences.ItemByName(occurrenceName);
        if (occurrence.Definition is not HostPartComponentDefinition part)
        {
            throw HostErrors.Failed($"{assembly.AssemblyDocument.FullFileName}: constraints in samples reach parts only ('{reference}').");
        }

        object native = (object?)part.Body.Faces.Items.Cast<HostFace>().FirstOrDefault(face => face.Name == feature)
            ?? part.OriginPlanes.Find(feature)
            ?? throw HostErrors.Failed($"{assembly.AssemblyDocument.FullFileName}: '{occurrenceName}' has no face or work plane '{feature}'.");
        occurrence.CreateGeometryProxy(native, out object proxy);
        return proxy;
    }

    /// <summary>The sample format's text for an entity (see Resolve).</summary>
    internal static string Reference(object entity) => entity switch
    {
        HostFaceProxy face => face.Occurrence.Name + "/" + face.Native.Name,
        HostWorkPlaneProxy plane => plane.Occurrence.Name + "/" + plane.Native.Name,
        HostWorkPlane plane => plane.Name,
        _ => throw HostErrors.Failed($"The sample format cannot name {entity}."),
    };

    internal static byte[] Key(string kind, Guid id) => Encoding.ASCII.GetBytes(kind + ":" + id.ToString("N"));
}

/// <summary>A geometry intent: the geometry and how it is meant (a point, a key point name, or nothing).</summary>
public class HostGeometryIntent : GeometryIntent
{
    public HostGeometryIntent(object geometry, object? intent)
    {
        Geometry = geometry;
        Intent = HostErrors.IsMissing(intent) ? null! : intent!;
    }

    public object Geometry { get; }

    public object Intent { get; }

    public override string ToString() => Geometry + (Intent == null ? string.Empty : " (" + Intent + ")");
}

/// <summary>A constraint's motion limits, read and written late-bound.</summary>
public class HostConstraintLimits
{
    public bool MinimumEnabled { get; set; }
    public bool MaximumEnabled { get; set; }
    public bool RestingPositionEnabled { get; set; }
    public HostLimitValue Minimum { get; } = new();
    public HostLimitValue Maximum { get; } = new();
}

public class HostLimitValue
{
    public string Expression { get; set; } = "0";
}

/// <summary>What every constraint has: two entities in the assembly's context, a name, suppression, a key.</summary>
public abstract class HostAssemblyConstraint : AssemblyConstraint
{
    private string m_name;
    private bool m_suppressed;

    internal HostAssemblyConstraint(HostAssemblyComponentDefinition owner, string kind, object one, object two)
    {
        Owner = owner;
        Kind = kind;
        EntityOne = one;
        EntityTwo = two;
        m_name = AssemblyGeometry.NextName(owner.AllConstraints.Items.Select(c => c.Name), kind);
    }

    public HostAssemblyComponentDefinition Owner { get; }

    /// <summary>"Mate", "Flush", "Angle", "Insert", "Tangent" or "Symmetry".</summary>
    public string Kind { get; }

    public Guid Id { get; } = Guid.NewGuid();

    public abstract ObjectTypeEnum Type { get; }

    public object EntityOne { get; }

    public object EntityTwo { get; }

    public GeometryIntent GeometryOne => new HostGeometryIntent(EntityOne, null);

    public GeometryIntent GeometryTwo => new HostGeometryIntent(EntityTwo, null);

    /// <summary>The component the first entity belongs to; null for the assembly's own work plane.</summary>
    public ComponentOccurrence OccurrenceOne => AssemblyGeometry.OccurrenceOf(Owner, EntityOne, Name)!;

    public ComponentOccurrence OccurrenceTwo => AssemblyGeometry.OccurrenceOf(Owner, EntityTwo, Name)!;

    public AssemblyComponentDefinition Parent => Owner;

    public HostConstraintLimits Limits { get; } = new();

    public object ConstraintLimits => Limits;

    public string Name
    {
        get => m_name;
        set
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw HostErrors.InvalidArgument("A constraint needs a name.");
            }

            if (Owner.AllConstraints.Items.Any(c => !ReferenceEquals(c, this) && string.Equals(c.Name, value, StringComparison.OrdinalIgnoreCase)))
            {
                throw HostErrors.InvalidArgument($"Another constraint is already named '{value}'.");
            }

            m_name = value;
            Owner.AssemblyDocument.MarkChanged();
        }
    }

    public bool Suppressed
    {
        get => m_suppressed;
        set
        {
            m_suppressed = value;
            Owner.AssemblyDocument.MarkChanged(requiresUpdate: true);
        }
    }

    /// <summary>The offset, distance or angle parameter (null for Symmetry).</summary>
    internal abstract HostParameter? Value { get; }

    /// <summary>
    /// The KeyContext argument is ignored, and the key is built from the constraint kind and an Id
    /// drawn fresh when the object is made. A constraint read back from a saved sample therefore
    /// gets a different key in each session, unlike the host, whose reference keys stay valid
    /// across sessions.
    /// </summary>
    public void GetReferenceKey(ref byte[] ReferenceKey, int KeyContext = 0) => ReferenceKey = AssemblyGeometry.Key("C", Id);

    public void Delete() => Owner.AllConstraints.Remove(this);

    internal virtual void Write(XElement element)
    {
    }

    public override string ToString() => $"{Name} ({EntityOne} - {EntityTwo})";
}

public class HostMateConstraint : HostAssemblyConstraint, MateConstraint
{
    internal HostMateConstraint(HostAssemblyComponentDefinition owner, object one, object two, HostParameter offset,
        InferredTypeEnum oneInferred, InferredTypeEnum twoInferred, MateConstraintSolutionTypeEnum solution)
        : base(owner, "Mate", one, two)
    {
        Offset = offset;
        EntityOneInferredType = oneInferred;
        EntityTwoInferredType = twoInferred;
        SolutionType = solution;
    }

    public override ObjectTypeEnum Type => ObjectTypeEnum.kMateConstraintObject;
    public Parameter Offset { get; }
    public InferredTypeEnum EntityOneInferredType { get; }
    public InferredTypeEnum EntityTwoInferredType { get; }
    public MateConstraintSolutionTypeEnum SolutionType { get; }
    internal override HostParameter? Value => (HostParameter)Offset;

    internal override void Write(XElement element)
    {
        if (SolutionType != MateConstraintSolutionTypeEnum.kNoSolutionType)
        {
            element.Add(new XAttribute("solution", SolutionType.ToString().Substring(1).Replace("SolutionType", string.Empty)));
        }
    }
}

public class HostFlushConstraint : HostAssemblyConstraint, FlushConstraint
{
    internal HostFlushConstraint(HostAssemblyComponentDefinition owner, object one, object two, HostParameter offset)
        : base(owner, "Flush", one, two)
    {
        Offset = offset;
    }

    public override ObjectTypeEnum Type => ObjectTypeEnum.kFlushConstraintObject;
    public Parameter Offset { get; }
    internal override HostParameter? Value => (HostParameter)Offset;
}

public class HostAngleConstraint : HostAssemblyConstraint, AngleConstraint
{
    internal HostAngleConstraint(HostAssemblyComponentDefinition owner, object one, object two, HostParameter angle,
        AngleConstraintSolutionTypeEnum solution, object? referenceVector)
        : base(owner, "Angle", one, two)
    {
        Angle = angle;
        SolutionType = solution;
        ReferenceVectorEntity = HostErrors.IsMissing(referenceVector) ? null! : referenceVector!;
    }

    public override ObjectTypeEnum Type => ObjectTypeEnum.kAngleConstraintObject;
    public Parameter Angle { get; }
    public AngleConstraintSolutionTypeEnum SolutionType { get; }
    public object ReferenceVectorEntity { get; }
    internal override HostParameter? Value => (HostParameter)Angle;

    internal override void Write(XElement element) =>
        element.Add(new XAttribute("solution", SolutionType.ToString().Substring(1).Replace("Solution", string.Empty)));
}

public class HostInsertConstraint : HostAssemblyConstraint, InsertConstraint
{
    internal HostInsertConstraint(HostAssemblyComponentDefinition owner, object one, object two, bool axesOpposed, HostParameter distance, bool lockRotation)
        : base(owner, "Insert", one, two)
    {
        AxesOpposed = axesOpposed;
        Distance = distance;
        LockRotation = lockRotation;
    }

    public override ObjectTypeEnum Type => ObjectTypeEnum.kInsertConstraintObject;
    public bool AxesOpposed { get; }
    public Parameter Distance { get; }
    public bool LockRotation { get; set; }
    internal override HostParameter? Value => (HostParameter)Distance;

    internal override void Write(XElement element) =>
        element.Add(new XAttribute("axesOpposed", AxesOpposed), new XAttribute("lockRotation", LockRotation));
}

public class HostTangentConstraint : HostAssemblyConstraint, TangentConstraint
{
    internal HostTangentConstraint(HostAssemblyComponentDefinition owner, object one, object two, bool inside, HostParameter offset)
        : base(owner, "Tangent", one, two)
    {
        InsideTangency = inside;
        Offset = offset;
    }

    public override ObjectTypeEnum Type => ObjectTypeEnum.kTangentConstraintObject;
    public bool InsideTangency { get; }
    public Parameter Offset { get; }
    internal override HostParameter? Value => (HostParameter)Offset;

    internal override void Write(XElement element) => element.Add(new XAttribute("inside", InsideTangency));
}

public class HostSymmetryConstraint : HostAssemblyConstraint, AssemblySymmetryConstraint
{
    internal HostSymmetryConstraint(HostAssemblyComponentDefinition owner, object one, object two, object plane,
        InferredTypeEnum oneInferred, InferredTypeEnum twoInferred, bool normalsOpposed)
        : base(owner, "Symmetry", one, two)
    {
        SymmetryPlane = plane;
        EntityOneInferredType = oneInferred;
        EntityTwoInferredType = twoInferred;
        NormalsOpposed = normalsOpposed;
    }

    public override ObjectTypeEnum Type => ObjectTypeEnum.kSymmetryConstraintObject;
    public object SymmetryPlane { get; }
    public InferredTypeEnum EntityOneInferredType { get; }
    public InferredTypeEnum EntityTwoInferredType { get; }
    public bool NormalsOpposed { get; }
    internal override HostParameter? Value => null;

    internal override void Write(XElement element) =>
        element.Add(new XAttribute("plane", AssemblyGeometry.Reference(SymmetryPlane)), new XAttribute("normalsOpposed", NormalsOpposed));
}

/// <summary>An assembly's constraints, 1-based. Adding checks the entities (see AssemblyGeometry.OccurrenceOf).</summary>
public class HostAssemblyConstraints : HostList<AssemblyConstraint>, AssemblyConstraints
{
    private readonly HostAssemblyComponentDefinition m_owner;

    internal HostAssemblyConstraints(HostAssemblyComponentDefinition owner)
    {
        m_owner = owner;
    }

    public MateConstraint AddMateConstraint(object EntityOne, object EntityTwo, object Offset, InferredTypeEnum EntityOneInferenceType = InferredTypeEnum.kNoInference,
        InferredTypeEnum EntityTwoInferenceType = InferredTypeEnum.kNoInference, object BiasPointOne = null!, object BiasPointTwo = null!) =>
        AddMateConstraint2(EntityOne, EntityTwo, Offset, EntityOneInferenceType, EntityTwoInferenceType, MateConstraintSolutionTypeEnum.kNoSolutionType);

    public MateConstraint AddMateConstraint2(object EntityOne, object EntityTwo, object Offset, InferredTypeEnum EntityOneInferenceType,
        InferredTypeEnum EntityTwoInferenceType, MateConstraintSolutionTypeEnum SolutionType, object BiasPointOne = null!, object BiasPointTwo = null!)
    {
        AssemblyGeometry.CheckSides(m_owner, EntityOne, EntityTwo, "AddMateConstraint");
        return Add(new HostMateConstraint(m_owner, EntityOne, EntityTwo, AssemblyGeometry.Parameter(m_owner, Offset, angle: false),
            EntityOneInferenceType, EntityTwoInferenceType, SolutionType));
    }

    public FlushConstraint AddFlushConstraint(object EntityOne, object EntityTwo, object Offset, object BiasPointOne = null!, object BiasPointTwo = null!)
    {
        AssemblyGeometry.CheckSides(m_owner, EntityOne, EntityTwo, "AddFlushConstraint");
        return Add(new HostFlushConstraint(m_owner, EntityOne, EntityTwo, AssemblyGeometry.Parameter(m_owner, Offset, angle: false)));
    }

    public AngleConstraint AddAngleConstraint(object EntityOne, object EntityTwo, object Angle, AngleConstraintSolutionTypeEnum SolutionType,
        object ReferenceVectorEntity = null!, object BiasPointOne = null!, object BiasPointTwo = null!)
    {
        AssemblyGeometry.CheckSides(m_owner, EntityOne, EntityTwo, "AddAngleConstraint");
        return Add(new HostAngleConstraint(m_owner, EntityOne, EntityTwo, AssemblyGeometry.Parameter(m_owner, Angle, angle: true),
            SolutionType, ReferenceVectorEntity));
    }

    public InsertConstraint AddInsertConstraint2(object EntityOne, object EntityTwo, bool AxesOpposed, object Distance, object LockRotation = null!,
        object BiasPointOne = null!, object BiasPointTwo = null!)
    {
        AssemblyGeometry.CheckSides(m_owner, EntityOne, EntityTwo, "AddInsertConstraint2");
        return Add(new HostInsertConstraint(m_owner, EntityOne, EntityTwo, AxesOpposed, AssemblyGeometry.Parameter(m_owner, Distance, angle: false),
            LockRotation is bool locked && locked));
    }

    public TangentConstraint AddTangentConstraint(object EntityOne, object EntityTwo, bool InsideTangency, object Offset, object BiasPointOne = null!,
        object BiasPointTwo = null!)
    {
        AssemblyGeometry.CheckSides(m_owner, EntityOne, EntityTwo, "AddTangentConstraint");
        return Add(new HostTangentConstraint(m_owner, EntityOne, EntityTwo, InsideTangency, AssemblyGeometry.Parameter(m_owner, Offset, angle: false)));
    }

    public AssemblySymmetryConstraint AddSymmetryConstraint(object EntityOne, object EntityTwo, object SymmetryPlane, InferredTypeEnum EntityOneInferenceType,
        InferredTypeEnum EntityTwoInferenceType, bool NormalsOpposed)
    {
        AssemblyGeometry.CheckSides(m_owner, EntityOne, EntityTwo, "AddSymmetryConstraint");
        AssemblyGeometry.OccurrenceOf(m_owner, SymmetryPlane, "AddSymmetryConstraint");
        return Add(new HostSymmetryConstraint(m_owner, EntityOne, EntityTwo, SymmetryPlane, EntityOneInferenceType, EntityTwoInferenceType, NormalsOpposed));
    }

    private T Add<T>(T constraint) where T : HostAssemblyConstraint
    {
        Items.Add(constraint);
        m_owner.AssemblyDocument.MarkChanged(requiresUpdate: true);
        m_owner.Transactions.Record($"add {constraint.Name}", () =>
        {
            Items.Remove(constraint);
            AssemblyGeometry.RemoveParameter(constraint.Value);
        });
        return constraint;
    }

    internal void Remove(HostAssemblyConstraint constraint)
    {
        int index = Items.IndexOf(constraint);
        if (index < 0)
        {
            throw HostErrors.Failed($"{constraint.Name} was deleted.");
        }

        Items.RemoveAt(index);
        AssemblyGeometry.RemoveParameter(constraint.Value);
        m_owner.AssemblyDocument.MarkChanged(requiresUpdate: true);
        m_owner.Transactions.Record($"delete {constraint.Name}", () =>
        {
            Items.Insert(Math.Min(index, Items.Count), constraint);
            AssemblyGeometry.RestoreParameter(constraint.Value);
        });
    }

    /// <summary>&lt;Constraint kind="Mate" name="Mate:1" one="Post:1/-Z" two="Base Plate:1/+Z" offset="0 mm" .../&gt;</summary>
    internal void Read(XElement element)
    {
        string kind = (string?)element.Attribute("kind") ?? "Mate";
        object one = AssemblyGeometry.Resolve(m_owner, (string?)element.Attribute("one") ?? string.Empty);
        object two = AssemblyGeometry.Resolve(m_owner, (string?)element.Attribute("two") ?? string.Empty);
        string offset = (string?)element.Attribute("offset") ?? string.Empty;
        string? solution = (string?)element.Attribute("solution");
        AssemblyConstraint constraint = kind switch
        {
            "Mate" => AddMateConstraint2(one, two, offset, InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference,
                solution == null ? MateConstraintSolutionTypeEnum.kNoSolutionType : (MateConstraintSolutionTypeEnum)Enum.Parse(typeof(MateConstraintSolutionTypeEnum), "k" + solution + "SolutionType")),
            "Flush" => AddFlushConstraint(one, two, offset),
            "Angle" => AddAngleConstraint(one, two, offset, (AngleConstraintSolutionTypeEnum)Enum.Parse(typeof(AngleConstraintSolutionTypeEnum), "k" + (solution ?? "Undirected") + "Solution")),
            "Insert" => AddInsertConstraint2(one, two, (bool?)element.Attribute("axesOpposed") ?? false, offset, (bool?)element.Attribute("lockRotation") ?? false),
            "Tangent" => AddTangentConstraint(one, two, (bool?)element.Attribute("inside") ?? false, offset),
            "Symmetry" => AddSymmetryConstraint(one, two, AssemblyGeometry.Resolve(m_owner, (string?)element.Attribute("plane") ?? string.Empty),
                InferredTypeEnum.kNoInference, InferredTypeEnum.kNoInference, (bool?)element.Attribute("normalsOpposed") ?? false),
            _ => throw HostErrors.Failed($"{m_owner.AssemblyDocument.FullFileName}: unknown constraint kind '{kind}'."),
        };

        if ((string?)element.Attribute("name") is { } name)
        {
            constraint.Name = name;
        }

        ((HostAssemblyConstraint)constraint).Suppressed = (bool?)element.Attribute("suppressed") ?? false;
    }

    internal void Write(XElement assembly)
    {
        foreach (HostAssemblyConstraint constraint in Items.Cast<HostAssemblyConstraint>())
        {
            var element = new XElement("Constraint", new XAttribute("kind", constraint.Kind), new XAttribute("name", constraint.Name),
                new XAttribute("one", AssemblyGeometry.Reference(constraint.EntityOne)), new XAttribute("two", AssemblyGeometry.Reference(constraint.EntityTwo)));
            if (constraint.Value != null)
            {
                element.Add(new XAttribute("offset", constraint.Value.Expression));
            }

            constraint.Write(element);
            if (constraint.Suppressed)
            {
                element.Add(new XAttribute("suppressed", true));
            }

            assembly.Add(element);
        }
    }
}

/// <summary>Joint types by name. The declared JointTypeEnum names none, so the stand-in numbers them by their place here.</summary>
public static class JointTypes
{
    public static readonly string[] Names = { "Rigid", "Rotational", "Slider", "Cylindrical", "Planar", "Ball", "Automatic" };

    public static JointTypeEnum FromName(string name)
    {
        int index = Array.FindIndex(Names, n => string.Equals(n, name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            throw HostErrors.InvalidArgument($"Unknown joint type '{name}'.");
        }

        return HostErrors.NamedOr("k" + Names[index] + "JointType", (JointTypeEnum)index);
    }

    public static string ToName(JointTypeEnum type)
    {
        string text = type.ToString();
        if (text.StartsWith("k", StringComparison.Ordinal) && text.EndsWith("JointType", StringComparison.Ordinal))
        {
            return text.Substring(1, text.Length - 1 - "JointType".Length);
        }

        int index = (int)type;
        return index >= 0 && index < Names.Length ? Names[index] : text;
    }
}

/// <summary>A joint's definition: its type, two origins, and the values the add-in copies (kept as given: text, number or Parameter).</summary>
public class HostAssemblyJointDefinition : AssemblyJointDefinition
{
    internal HostAssemblyJointDefinition(JointTypeEnum type, GeometryIntent one, GeometryIntent two)
    {
        JointType = type;
        OriginOne = one;
        OriginTwo = two;
    }

    public JointTypeEnum JointType { get; }
    public GeometryIntent OriginOne { get; set; }
    public GeometryIntent OriginTwo { get; set; }
    public object AngularPosition { get; set; } = null!;
    public object AngularPositionEndLimit { get; set; } = null!;
    public object AngularPositionStartLimit { get; set; } = null!;
    public bool FlipAlignmentDirection { get; set; }
    public bool FlipOriginDirection { get; set; }
    public object Gap { get; set; } = null!;
    public bool HasAngularPositionLimits { get; set; }
    public bool HasLinearPositionEndLimit { get; set; }
    public bool HasLinearPositionStartLimit { get; set; }
    public object LinearPosition { get; set; } = null!;
    public object LinearPositionEndLimit { get; set; } = null!;
    public object LinearPositionStartLimit { get; set; } = null!;
}

public class HostAssemblyJoint : AssemblyJoint
{
    private string m_name;

    internal HostAssemblyJoint(HostAssemblyComponentDefinition owner, HostAssemblyJointDefinition definition)
    {
        Owner = owner;
        Definition = definition;
        m_name = AssemblyGeometry.NextName(owner.AllJoints.Items.Select(j => j.Name), JointTypes.ToName(definition.JointType));
    }

    public HostAssemblyComponentDefinition Owner { get; }

    public Guid Id { get; } = Guid.NewGuid();

    public AssemblyJointDefinition Definition { get; }

    public ComponentOccurrence OccurrenceOne => AssemblyGeometry.OccurrenceOf(Owner, Definition.OriginOne.Geometry, Name)!;

    public ComponentOccurrence OccurrenceTwo => AssemblyGeometry.OccurrenceOf(Owner, Definition.OriginTwo.Geometry, Name)!;

    public bool Locked { get; set; }

    public bool Suppressed { get; set; }

    public string Name
    {
        get => m_name;
        set
        {
            if (string.IsNullOrWhiteSpace(value)
                || Owner.AllJoints.Items.Any(j => !ReferenceEquals(j, this) && string.Equals(j.Name, value, StringComparison.OrdinalIgnoreCase)))
            {
                throw HostErrors.InvalidArgument($"'{value}' is blank or another joint's name.");
            }

            m_name = value;
            Owner.AssemblyDocument.MarkChanged();
        }
    }

    /// <summary>
    /// As with constraints, KeyContext is ignored and the key comes from a per-object Guid, so it
    /// does not survive a save and reload as the host's reference keys do.
    /// </summary>
    public void GetReferenceKey(ref byte[] ReferenceKey, int KeyContext = 0) => ReferenceKey = AssemblyGeometry.Key("J", Id);

    public override string ToString() => $"{Name} ({Definition.OriginOne} - {Definition.OriginTwo})";
}

public class HostAssemblyJoints : HostList<AssemblyJoint>, AssemblyJoints
{
    private readonly HostAssemblyComponentDefinition m_owner;

    internal HostAssemblyJoints(HostAssemblyComponentDefinition owner)
    {
        m_owner = owner;
    }

    /// <summary>OriginOne and OriginTwo: geometry intents (or plain geometry) in the assembly's context.</summary>
    public AssemblyJointDefinition CreateAssemblyJointDefinition(JointTypeEnum JointType, object OriginOne, object OriginTwo) =>
        new HostAssemblyJointDefinition(JointType, Intent(OriginOne), Intent(OriginTwo));

    public AssemblyJoint Add(AssemblyJointDefinition AssemblyJointDefinition)
    {
        if (AssemblyJointDefinition is not HostAssemblyJointDefinition definition)
        {
            throw HostErrors.InvalidArgument("Joints.Add takes a definition made by CreateAssemblyJointDefinition.");
        }

        AssemblyGeometry.CheckSides(m_owner, definition.OriginOne?.Geometry, definition.OriginTwo?.Geometry, "Joints.Add");
        var joint = new HostAssemblyJoint(m_owner, definition);
        Items.Add(joint);
        m_owner.AssemblyDocument.MarkChanged(requiresUpdate: true);
        m_owner.Transactions.Record($"add {joint.Name}", () => Items.Remove(joint));
        return joint;
    }

    private static GeometryIntent Intent(object origin) => origin as GeometryIntent ?? new HostGeometryIntent(origin, null);

    /// <summary>&lt;Joint type="Rigid" name="Rigid:1" one="Handle:1/-Z" two="Post:4/+Z" gap="0 mm" /&gt;</summary>
    internal void Read(XElement element)
    {
        var definition = (HostAssemblyJointDefinition)CreateAssemblyJointDefinition(
            JointTypes.FromName((string?)element.Attribute("type") ?? "Rigid"),
            new HostGeometryIntent(AssemblyGeometry.Resolve(m_owner, (string?)element.Attribute("one") ?? string.Empty), (string?)element.Attribute("oneIntent")),
            new HostGeometryIntent(AssemblyGeometry.Resolve(m_owner, (string?)element.Attribute("two") ?? string.Empty), (string?)element.Attribute("twoIntent")));
        definition.Gap = (string?)element.Attribute("gap")!;
        var joint = (HostAssemblyJoint)Add(definition);
        if ((string?)element.Attribute("name") is { } name)
        {
            joint.Name = name;
        }

        joint.Suppressed = (bool?)element.Attribute("suppressed") ?? false;
        joint.Locked = (bool?)element.Attribute("locked") ?? false;
    }

    internal void Write(XElement assembly)
    {
        foreach (HostAssemblyJoint joint in Items.Cast<HostAssemblyJoint>())
        {
            AssemblyJointDefinition definition = joint.Definition;
            var element = new XElement("Joint", new XAttribute("type", JointTypes.ToName(definition.JointType)), new XAttribute("name", joint.Name),
                new XAttribute("one", AssemblyGeometry.Reference(definition.OriginOne.Geometry)),
                new XAttribute("two", AssemblyGeometry.Reference(definition.OriginTwo.Geometry)));
            if (definition.OriginOne.Intent is string oneIntent)
            {
                element.Add(new XAttribute("oneIntent", oneIntent));
            }

            if (definition.OriginTwo.Intent is string twoIntent)
            {
                element.Add(new XAttribute("twoIntent", twoIntent));
            }

            if (definition.Gap is string gap)
            {
                element.Add(new XAttribute("gap", gap));
            }

            if (joint.Suppressed)
            {
                element.Add(new XAttribute("suppressed", true));
            }

            if (joint.Locked)
            {
                element.Add(new XAttribute("locked", true));
            }

            assembly.Add(element);
        }
    }
}

/// <summary>An origin work plane ("YZ Plane", "XZ Plane", "XY Plane") of a part or an assembly; Parent is the definition.</summary>
public class HostWorkPlane : WorkPlane
{
    internal HostWorkPlane(object owner, int axis)
    {
        Owner = owner;
        Axis = axis;
    }

    /// <summary>The part or assembly component definition the plane belongs to.</summary>
    public object Owner { get; }

    /// <summary>The plane's normal axis: 0 = x (YZ Plane), 1 = y (XZ Plane), 2 = z (XY Plane).</summary>
    public int Axis { get; }

    public string Name => new[] { "YZ Plane", "XZ Plane", "XY Plane" }[Axis];

    public string InternalName => "Origin" + "XYZ"[Axis] + "Plane";

    public object Parent => Owner;

    public ObjectTypeEnum Type => ObjectTypeEnum.kWorkPlaneObject;

    public override string ToString() => Name;
}

/// <summary>A part's work plane seen through an occurrence.</summary>
public class HostWorkPlaneProxy : WorkPlane
{
    public HostWorkPlaneProxy(HostWorkPlane native, HostOccurrence occurrence)
    {
        Native = native;
        Occurrence = occurrence;
    }

    public HostWorkPlane Native { get; }

    public HostOccurrence Occurrence { get; }

    public object NativeObject => Native;

    public object ContainingOccurrence => Occurrence;

    public string Name => Native.Name;

    public ObjectTypeEnum Type => ObjectTypeEnum.kWorkPlaneProxyObject;

    public override bool Equals(object? obj) =>
        obj is HostWorkPlaneProxy other && ReferenceEquals(other.Native, Native) && ReferenceEquals(other.Occurrence, Occurrence);

    public override int GetHashCode() => Native.GetHashCode() ^ Occurrence.GetHashCode();

    public override string ToString() => Occurrence + " " + Native.Name;
}

/// <summary>The three origin planes of a definition, 1-based; found by name.</summary>
public class HostWorkPlanes : HostList<WorkPlane>, WorkPlanes
{
    internal HostWorkPlanes(object owner)
        : base(Enumerable.Range(0, 3).Select(axis => (WorkPlane)new HostWorkPlane(owner, axis)))
    {
    }

    public HostWorkPlane? Find(string name) =>
        Items.Cast<HostWorkPlane>().FirstOrDefault(plane => string.Equals(plane.Name, name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Origin axes and centre point are not modelled: the collections are empty.</summary>
public class HostWorkAxes : HostList<WorkAxis>, WorkAxes
{
}

public class HostWorkPoints : HostList<WorkPoint>, WorkPoints
{
}
