// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's B-rep geometry: each part
// is its box (from the part origin to its size, in cm) with one solid SurfaceBody of six planar Faces. Face.Evaluator
// gives their normals; FindUsingRay does a real ray-box intersection on a body, on a part definition, and through an
// assembly's occurrences (face proxies placed by each occurrence's transform, nearest hit first). Proxies (faces and
// bodies seen through an occurrence) work in the assembly's coordinates and carry NativeObject / ContainingOccurrence.
using System.Collections;
using System.Runtime.InteropServices;
using Inventor;

namespace StandInHost;

/// <summary>Plain 3-D vector maths for the geometry and the view (cm).</summary>
public readonly struct Vec3
{
    public Vec3(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public double this[int axis] => axis == 0 ? X : axis == 1 ? Y : Z;

    public double Length => Math.Sqrt(Dot(this));

    public static Vec3 Of(Point point) => new(point.X, point.Y, point.Z);

    public static Vec3 Of(Vector vector) => new(vector.X, vector.Y, vector.Z);

    public static Vec3 Of(UnitVector vector) => Of(vector.AsVector());

    public static Vec3 Axis(int axis, double value) =>
        axis == 0 ? new(value, 0, 0) : axis == 1 ? new(0, value, 0) : new(0, 0, value);

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Vec3 operator -(Vec3 a) => new(-a.X, -a.Y, -a.Z);

    public static Vec3 operator *(Vec3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);

    public double Dot(Vec3 b) => X * b.X + Y * b.Y + Z * b.Z;

    public Vec3 Cross(Vec3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);

    public Vec3 Normalized()
    {
        double length = Length;
        return length < 1e-15 ? this : this * (1 / length);
    }

    public HostPoint ToPoint() => new(X, Y, Z);

    /// <summary>Applies the matrix (rotation and translation) to a point.</summary>
    public Vec3 TransformPoint(double[] m) =>
        new(m[0] * X + m[1] * Y + m[2] * Z + m[3], m[4] * X + m[5] * Y + m[6] * Z + m[7], m[8] * X + m[9] * Y + m[10] * Z + m[11]);

    /// <summary>Applies the matrix's rotation to a direction.</summary>
    public Vec3 TransformDirection(double[] m) =>
        new(m[0] * X + m[1] * Y + m[2] * Z, m[4] * X + m[5] * Y + m[6] * Z, m[8] * X + m[9] * Y + m[10] * Z);

    public override string ToString() => FormattableString.Invariant($"({X:0.###}, {Y:0.###}, {Z:0.###})");
}

/// <summary>A placement: the matrix from a body's own coordinates to the coordinates it is seen in, and its inverse.</summary>
public sealed class BodyPlacement
{
    public static readonly BodyPlacement Identity = new(HostMatrix.Identity());

    private readonly double[] m_inverse;

    public BodyPlacement(double[] toOuter)
    {
        ToOuter = toOuter;
        var inverse = new HostMatrix(toOuter);
        inverse.Invert();
        m_inverse = HostMatrix.Cells(inverse);
    }

    public static BodyPlacement Of(ComponentOccurrence occurrence) => new(HostMatrix.Cells(occurrence.Transformation));

    public double[] ToOuter { get; }

    public Vec3 PointToOuter(Vec3 local) => local.TransformPoint(ToOuter);

    public Vec3 DirectionToOuter(Vec3 local) => local.TransformDirection(ToOuter);

    public Vec3 PointToLocal(Vec3 outer) => outer.TransformPoint(m_inverse);

    public Vec3 DirectionToLocal(Vec3 outer) => outer.TransformDirection(m_inverse);
}

/// <summary>Ray casts on boxes and the bodies of definitions.</summary>
public static class HostRayCast
{
    /// <summary>
    /// Where a ray meets the box from the origin to size: (face index, distance along the unit direction), entry
    /// then exit; only hits at distance >= 0 (a ray starting inside the box has just its exit). Face index: axis * 2
    /// for the face at 0 on that axis, axis * 2 + 1 for the face at the box's size.
    /// </summary>
    public static List<(int Face, double Distance)> IntersectBox(Vec3 size, Vec3 origin, Vec3 direction)
    {
        var hits = new List<(int Face, double Distance)>();
        double enter = double.NegativeInfinity, exit = double.PositiveInfinity;
        int enterFace = -1, exitFace = -1;
        for (int axis = 0; axis < 3; axis++)
        {
            double o = origin[axis], d = direction[axis], max = size[axis];
            if (Math.Abs(d) < 1e-15)
            {
                if (o < 0 || o > max)
                {
                    return hits;
                }

                continue;
            }

            double tLow = (0 - o) / d, tHigh = (max - o) / d;
            int lowFace = axis * 2, highFace = axis * 2 + 1;
            (double near, int nearFace, double far, int farFace) = tLow < tHigh
                ? (tLow, lowFace, tHigh, highFace)
                : (tHigh, highFace, tLow, lowFace);
            if (near > enter)
            {
                enter = near;
                enterFace = nearFace;
            }

            if (far < exit)
            {
                exit = far;
                exitFace = farFace;
            }
        }

        if (enterFace < 0 || exitFace < 0 || enter > exit)
        {
            return hits;
        }

        if (enter >= 0)
        {
            hits.Add((enterFace, enter));
        }

        if (exit >= 0 && exit - enter > 1e-12)
        {
            hits.Add((exitFace, exit));
        }

        return hits;
    }

    /// <summary>Hits of a ray (in the outer coordinates) on a body placed by the placement, nearest first.</summary>
    internal static List<(HostFace Face, Vec3 Point, double Distance)> CastOnBody(HostSurfaceBody body, BodyPlacement placement, Vec3 origin, Vec3 direction)
    {
        Vec3 localOrigin = placement.PointToLocal(origin);
        Vec3 localDirection = placement.DirectionToLocal(direction);
        var result = new List<(HostFace, Vec3, double)>();
        foreach ((int face, double distance) in IntersectBox(body.Size, localOrigin, localDirection))
        {
            // Placements are rigid, so distances along the ray are the same in both coordinate systems.
            result.Add((body.FaceAt(face), origin + direction * distance, distance));
        }

        return result;
    }

    /// <summary>Packs the hits the way FindUsingRay returns them: two parallel 1-based enumerators.</summary>
    internal static void Return<T>(IEnumerable<(T Entity, Vec3 Point, double Distance)> hits, bool firstOnly,
        out ObjectsEnumerator foundEntities, out ObjectsEnumerator locationPoints)
    {
        var sorted = hits.OrderBy(hit => hit.Distance).ToList();
        if (firstOnly && sorted.Count > 1)
        {
            sorted.RemoveRange(1, sorted.Count - 1);
        }

        foundEntities = new HostObjectsEnumerator(sorted.Select(hit => (object)hit.Entity!));
        locationPoints = new HostObjectsEnumerator(sorted.Select(hit => (object)hit.Point.ToPoint()));
    }

    internal static Vec3 Direction(UnitVector direction)
    {
        Vec3 d = Vec3.Of(direction);
        if (d.Length < 1e-12)
        {
            throw HostErrors.InvalidArgument("FindUsingRay needs a direction.");
        }

        return d.Normalized();
    }

    /// <summary>
    /// The part bodies under an assembly definition, each with the occurrence it is seen through and its placement
    /// in the definition's coordinates. Suppressed components have no geometry; hidden ones are still there (the
    /// add-in's Hover skips those itself). Virtual components have none.
    /// </summary>
    internal static IEnumerable<(HostOccurrence Occurrence, HostSurfaceBody Body, BodyPlacement Placement)> PartBodies(HostAssemblyComponentDefinition definition) =>
        definition.AllOccurrences.Items.SelectMany(PartBodies);

    internal static IEnumerable<(HostOccurrence Occurrence, HostSurfaceBody Body, BodyPlacement Placement)> PartBodies(HostOccurrence occurrence)
    {
        if (occurrence.Suppressed)
        {
            yield break;
        }

        if (occurrence.Definition is HostPartComponentDefinition part)
        {
            yield return (occurrence, part.Body, BodyPlacement.Of(occurrence));
        }
        else if (occurrence.Definition is HostAssemblyComponentDefinition)
        {
            foreach (HostOccurrence sub in occurrence.SubOccurrences)
            {
                foreach (var body in PartBodies(sub))
                {
                    yield return body;
                }
            }
        }
    }

    /// <summary>An assembly definition's ray cast: face proxies of every part body the ray meets, nearest first.</summary>
    internal static void FindInAssembly(HostAssemblyComponentDefinition definition, Point start, UnitVector direction, bool firstOnly,
        out ObjectsEnumerator foundEntities, out ObjectsEnumerator locationPoints)
    {
        Vec3 origin = Vec3.Of(start), d = Direction(direction);
        var hits = new List<(HostFaceProxy, Vec3, double)>();
        foreach ((HostOccurrence occurrence, HostSurfaceBody body, BodyPlacement placement) in PartBodies(definition))
        {
            foreach ((HostFace face, Vec3 point, double distance) in CastOnBody(body, placement, origin, d))
            {
                hits.Add((new HostFaceProxy(face, occurrence), point, distance));
            }
        }

        Return(hits, firstOnly, out foundEntities, out locationPoints);
    }
}

/// <summary>
/// A part's solid: its box. Parent is the part's component definition; ComponentDefinition is public for the add-in's
/// late-bound read. The faces follow the definition's box size as it changes.
/// </summary>
public class HostSurfaceBody : SurfaceBody
{
    private readonly HostFace[] m_faces;

    internal HostSurfaceBody(HostPartComponentDefinition definition)
    {
        ComponentDefinition = definition;
        m_faces = Enumerable.Range(0, 6).Select(index => new HostFace(this, index)).ToArray();
    }

    public HostPartComponentDefinition ComponentDefinition { get; }

    public object Parent => ComponentDefinition;

    public string Name => "Solid1";

    public ObjectTypeEnum Type => HostErrors.Named<ObjectTypeEnum>("kSurfaceBodyObject");

    public bool IsSolid => true;

    /// <summary>The box's size in cm, read from the definition each time.</summary>
    public Vec3 Size => Vec3.Of(ComponentDefinition.BoxSize);

    public HostFaces Faces => new(m_faces);

    Faces SurfaceBody.Faces => Faces;

    public Box RangeBox => new HostBox(new HostPoint(), Size.ToPoint());

    public OrientedBox OrientedMinimumRangeBox => new HostOrientedBox(Size);

    internal HostFace FaceAt(int index) => m_faces[index];

    public void FindUsingRay(Point RayStartPoint, UnitVector RayDirection, double Radius, out ObjectsEnumerator FoundEntities,
        out ObjectsEnumerator LocationPoints, bool FindFirstOnly = false) =>
        HostRayCast.Return(HostRayCast.CastOnBody(this, BodyPlacement.Identity, Vec3.Of(RayStartPoint), HostRayCast.Direction(RayDirection)),
            FindFirstOnly, out FoundEntities, out LocationPoints);

    public override string ToString() => ((HostDocument)ComponentDefinition.Document).DisplayName + " " + Name;
}

/// <summary>A planar face of a part's box: axis 0/1/2 (x/y/z) at the box's 0 (Side -1) or its size (Side +1).</summary>
public class HostFace : Face
{
    internal HostFace(HostSurfaceBody body, int index)
    {
        Body = body;
        Index = index;
        Evaluator = new HostSurfaceEvaluator(this, BodyPlacement.Identity);
    }

    public HostSurfaceBody Body { get; }

    /// <summary>0..5: -X, +X, -Y, +Y, -Z, +Z.</summary>
    public int Index { get; }

    public int Axis => Index / 2;

    public int Side => Index % 2 == 0 ? -1 : 1;

    public string Name => (Side < 0 ? "-" : "+") + "XYZ"[Axis];

    public SurfaceBody Parent => Body;

    public SurfaceEvaluator Evaluator { get; }

    public ObjectTypeEnum Type => ObjectTypeEnum.kFaceObject;

    /// <summary>The outward normal in the part's coordinates.</summary>
    public Vec3 LocalNormal => Vec3.Axis(Axis, Side);

    /// <summary>The face's four corners in the part's coordinates, counter-clockwise seen from outside.</summary>
    public Vec3[] LocalCorners()
    {
        Vec3 size = Body.Size;
        int u = (Axis + 1) % 3, v = (Axis + 2) % 3;
        double w = Side < 0 ? 0 : size[Axis];
        Vec3 Corner(double a, double b) => Vec3.Axis(Axis, w) + Vec3.Axis(u, a) + Vec3.Axis(v, b);
        Vec3[] corners = { Corner(0, 0), Corner(size[u], 0), Corner(size[u], size[v]), Corner(0, size[v]) };
        return Side > 0 ? corners : Enumerable.Reverse(corners).ToArray();
    }

    /// <summary>The face's centre in the part's coordinates.</summary>
    public Vec3 LocalCenter
    {
        get
        {
            Vec3[] corners = LocalCorners();
            return (corners[0] + corners[2]) * 0.5;
        }
    }

    /// <summary>A point on the face (its centre), in the part's coordinates.</summary>

    public override string ToString() => Body + " face " + Name;
}

/// <summary>A face seen through an occurrence: in the assembly's coordinates; NativeObject is the part's face.</summary>
public class HostFaceProxy : Face
{
    private readonly BodyPlacement m_placement;

    public HostFaceProxy(HostFace native, HostOccurrence occurrence)
    {
        Native = native;
        Occurrence = occurrence;
        m_placement = BodyPlacement.Of(occurrence);
        Evaluator = new HostSurfaceEvaluator(native, m_placement);
    }

    public HostFace Native { get; }

    public HostOccurrence Occurrence { get; }

    /// <summary>Read late-bound by the add-in.</summary>
    public object NativeObject => Native;

    /// <summary>Read late-bound by the add-in: the (leaf) occurrence the face is seen through.</summary>
    public object ContainingOccurrence => Occurrence;

    public SurfaceBody Parent => new HostSurfaceBodyProxy(Native.Body, Occurrence);

    public SurfaceEvaluator Evaluator { get; }

    public ObjectTypeEnum Type => ObjectTypeEnum.kFaceProxyObject;


    public override bool Equals(object? obj) =>
        obj is HostFaceProxy other && ReferenceEquals(other.Native, Native) && ReferenceEquals(other.Occurrence, Occurrence);

    public override int GetHashCode() => Native.GetHashCode() ^ Occurrence.GetHashCode();

    public override string ToString() => Occurrence + " face " + Native.Name;
}

/// <summary>
/// A part's body seen through an occurrence, in the assembly's coordinates. Parent is the occurrence (so the add-in
/// finds the component from a face's body); ComponentDefinition and NativeObject lead to the part's own body.
/// </summary>
public class HostSurfaceBodyProxy : SurfaceBody
{
    public HostSurfaceBodyProxy(HostSurfaceBody native, HostOccurrence occurrence)
    {
        Native = native;
        Occurrence = occurrence;
    }

    public HostSurfaceBody Native { get; }

    public HostOccurrence Occurrence { get; }

    public object NativeObject => Native;

    public object ContainingOccurrence => Occurrence;

    public object Parent => Occurrence;

    public HostPartComponentDefinition ComponentDefinition => Native.ComponentDefinition;

    public string Name => Native.Name;

    public bool IsSolid => true;

    public HostFaces Faces => new(Enumerable.Range(0, 6).Select(index => (Face)new HostFaceProxy(Native.FaceAt(index), Occurrence)));

    Faces SurfaceBody.Faces => Faces;

    public OrientedBox OrientedMinimumRangeBox
    {
        get
        {
            var placement = BodyPlacement.Of(Occurrence);
            Vec3 size = Native.Size;
            return new HostOrientedBox(
                placement.DirectionToOuter(Vec3.Axis(0, size.X)), placement.DirectionToOuter(Vec3.Axis(1, size.Y)),
                placement.DirectionToOuter(Vec3.Axis(2, size.Z)));
        }
    }

    public void FindUsingRay(Point RayStartPoint, UnitVector RayDirection, double Radius, out ObjectsEnumerator FoundEntities,
        out ObjectsEnumerator LocationPoints, bool FindFirstOnly = false) =>
        HostRayCast.Return(
            HostRayCast.CastOnBody(Native, BodyPlacement.Of(Occurrence), Vec3.Of(RayStartPoint), HostRayCast.Direction(RayDirection))
                .Select(hit => (new HostFaceProxy(hit.Face, Occurrence), hit.Point, hit.Distance)),
            FindFirstOnly, out FoundEntities, out LocationPoints);

    public override bool Equals(object? obj) =>
        obj is HostSurfaceBodyProxy other && ReferenceEquals(other.Native, Native) && ReferenceEquals(other.Occurrence, Occurrence);

    public override int GetHashCode() => Native.GetHashCode() ^ Occurrence.GetHashCode();

    public override string ToString() => Occurrence + " " + Name;
}

/// <summary>
/// A planar face's evaluator, in the coordinates the face is seen in (the part's, or the assembly's for a proxy).
/// Parameters are the two in-plane coordinates of the part's box.
/// </summary>
public class HostSurfaceEvaluator : SurfaceEvaluator
{
    private const double OnFaceTolerance = 1e-6;
    private readonly HostFace m_face;
    private readonly BodyPlacement m_placement;

    internal HostSurfaceEvaluator(HostFace face, BodyPlacement placement)
    {
        m_face = face;
        m_placement = placement;
    }

    private Vec3 OuterNormal => m_placement.DirectionToOuter(m_face.LocalNormal).Normalized();

    /// <summary>Normals at points on the face (x, y, z triples); a point off the face's plane is an error, as in the host.</summary>
    public void GetNormalAtPoint(ref double[] Points, ref double[] Normals)
    {
        int count = Triples(Points, "GetNormalAtPoint");
        var normals = new double[count * 3];
        Vec3 normal = OuterNormal;
        for (int i = 0; i < count; i++)
        {
            Vec3 local = m_placement.PointToLocal(new Vec3(Points[i * 3], Points[i * 3 + 1], Points[i * 3 + 2]));
            if (Math.Abs(local[m_face.Axis] - PlaneCoordinate) > OnFaceTolerance)
            {
                throw HostErrors.Failed($"GetNormalAtPoint: the point {local} is not on the face {m_face.Name}.");
            }

            normals[i * 3] = normal.X;
            normals[i * 3 + 1] = normal.Y;
            normals[i * 3 + 2] = normal.Z;
        }

        Normals = normals;
    }

    /// <summary>Projects points onto the face's plane: their (u, v) parameters, pairs in Params.</summary>
    public void GetParamAtPoint(ref double[] Points, ref double[] GuessParams, ref double[] MaximumDeviations, ref double[] Params,
        ref SolutionNatureEnum[] SolutionNatures)
    {
        int count = Triples(Points, "GetParamAtPoint");
        var parameters = new double[count * 2];
        var deviations = new double[count];
        int u = (m_face.Axis + 1) % 3, v = (m_face.Axis + 2) % 3;
        for (int i = 0; i < count; i++)
        {
            Vec3 local = m_placement.PointToLocal(new Vec3(Points[i * 3], Points[i * 3 + 1], Points[i * 3 + 2]));
            parameters[i * 2] = local[u];
            parameters[i * 2 + 1] = local[v];
            deviations[i] = Math.Abs(local[m_face.Axis] - PlaneCoordinate);
        }

        Params = parameters;
        MaximumDeviations = deviations;
        SolutionNatures = new SolutionNatureEnum[count];
    }

    /// <summary>Normals at (u, v) parameter pairs; a plane's normal is the same everywhere.</summary>
    public void GetNormal(ref double[] Params, ref double[] Normals)
    {
        if (Params == null || Params.Length < 2 || Params.Length % 2 != 0)
        {
            throw HostErrors.InvalidArgument("GetNormal takes (u, v) pairs.");
        }

        int count = Params.Length / 2;
        var normals = new double[count * 3];
        Vec3 normal = OuterNormal;
        for (int i = 0; i < count; i++)
        {
            normals[i * 3] = normal.X;
            normals[i * 3 + 1] = normal.Y;
            normals[i * 3 + 2] = normal.Z;
        }

        Normals = normals;
    }

    private double PlaneCoordinate => m_face.Side < 0 ? 0 : m_face.Body.Size[m_face.Axis];

    private static int Triples(double[] points, string what)
    {
        if (points == null || points.Length < 3 || points.Length % 3 != 0)
        {
            throw HostErrors.InvalidArgument($"{what} takes (x, y, z) triples.");
        }

        return points.Length / 3;
    }
}

/// <summary>A body's faces, 1-based.</summary>
public class HostFaces : HostList<Face>, Faces
{
    public HostFaces(IEnumerable<Face> faces)
        : base(faces)
    {
    }
}

/// <summary>A part's bodies (the stand-in's parts have one).</summary>
public class HostSurfaceBodies : HostList<SurfaceBody>, SurfaceBodies
{
    public HostSurfaceBodies(IEnumerable<SurfaceBody> bodies)
        : base(bodies)
    {
    }
}

/// <summary>A box along three directions; each direction's length is the box's size along it.</summary>
public class HostOrientedBox : OrientedBox
{
    public HostOrientedBox(Vec3 size)
        : this(Vec3.Axis(0, size.X), Vec3.Axis(1, size.Y), Vec3.Axis(2, size.Z))
    {
    }

    public HostOrientedBox(Vec3 one, Vec3 two, Vec3 three)
    {
        DirectionOne = new HostVector(one.X, one.Y, one.Z);
        DirectionTwo = new HostVector(two.X, two.Y, two.Z);
        DirectionThree = new HostVector(three.X, three.Y, three.Z);
    }

    public Vector DirectionOne { get; }
    public Vector DirectionTwo { get; }
    public Vector DirectionThree { get; }
}
