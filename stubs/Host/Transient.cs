// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's transient objects:
// TransientGeometry (points, vectors, unit vectors, matrices, boxes), TransientObjects (colours, object
// collections, name-value maps), the TransactionManager (nested transactions; Abort undoes) and TransientBRep (box hulls).
// Lengths are in centimetres, the host's database unit.
using System.Collections;
using Inventor;

namespace StandInHost;

public class HostPoint : Point
{
    public HostPoint(double x = 0, double y = 0, double z = 0)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public Point Copy() => new HostPoint(X, Y, Z);

    public double DistanceTo(Point Point) => VectorTo(Point).Length;

    public void TranslateBy(Vector Vector)
    {
        X += Vector.X;
        Y += Vector.Y;
        Z += Vector.Z;
    }

    public Vector VectorTo(Point Point) => new HostVector(Point.X - X, Point.Y - Y, Point.Z - Z);

    /// <summary>Applies the matrix to this point (rotation and translation).</summary>
    public void TransformBy(Matrix Matrix)
    {
        double[] m = HostMatrix.Cells(Matrix);
        double x = X, y = Y, z = Z;
        X = m[0] * x + m[1] * y + m[2] * z + m[3];
        Y = m[4] * x + m[5] * y + m[6] * z + m[7];
        Z = m[8] * x + m[9] * y + m[10] * z + m[11];
    }

    public override string ToString() => FormattableString.Invariant($"({X:0.###}, {Y:0.###}, {Z:0.###})");
}

public class HostPoint2d : Point2d
{
    public HostPoint2d(double x = 0, double y = 0)
    {
        X = x;
        Y = y;
    }

    public double X { get; set; }
    public double Y { get; set; }
}

public class HostVector : Vector
{
    public HostVector(double x = 0, double y = 0, double z = 0)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    public UnitVector AsUnitVector() => new HostUnitVector(X, Y, Z);

    public Vector Copy() => new HostVector(X, Y, Z);

    public void ScaleBy(double Scale)
    {
        X *= Scale;
        Y *= Scale;
        Z *= Scale;
    }

    /// <summary>Applies the matrix's rotation (a vector has no position).</summary>
    public void TransformBy(Matrix Matrix)
    {
        double[] m = HostMatrix.Cells(Matrix);
        double x = X, y = Y, z = Z;
        X = m[0] * x + m[1] * y + m[2] * z;
        Y = m[4] * x + m[5] * y + m[6] * z;
        Z = m[8] * x + m[9] * y + m[10] * z;
    }
}

public class HostUnitVector : UnitVector
{
    public HostUnitVector(double x, double y, double z)
    {
        double length = Math.Sqrt(x * x + y * y + z * z);
        if (length < 1e-12)
        {
            throw HostErrors.InvalidArgument("A unit vector cannot have zero length.");
        }

        X = x / length;
        Y = y / length;
        Z = z / length;
    }

    public double X { get; private set; }
    public double Y { get; private set; }
    public double Z { get; private set; }

    public void GetUnitVectorData(ref double[] Coords) => Coords = new[] { X, Y, Z };

    public Vector AsVector() => new HostVector(X, Y, Z);
}

/// <summary>A 4x4 transformation matrix, row-major cells; the translation is the fourth column.</summary>
public class HostMatrix : Matrix
{
    private double[] m_cells = Identity();

    public HostMatrix()
    {
    }

    public HostMatrix(double[] cells)
    {
        PutMatrixData(ref cells);
    }

    internal static double[] Identity() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

    internal static double[] Cells(Matrix matrix)
    {
        double[] cells = new double[16];
        matrix.GetMatrixData(ref cells);
        return cells;
    }

    public static HostMatrix FromTranslation(double x, double y, double z)
    {
        var matrix = new HostMatrix();
        matrix.m_cells[3] = x;
        matrix.m_cells[7] = y;
        matrix.m_cells[11] = z;
        return matrix;
    }

    public void GetMatrixData(ref double[] Cells) => Cells = (double[])m_cells.Clone();

    public void PutMatrixData(ref double[] Cells)
    {
        if (Cells == null || Cells.Length != 16)
        {
            throw HostErrors.InvalidArgument("A matrix takes 16 cells.");
        }

        m_cells = (double[])Cells.Clone();
    }

    public Vector Translation => new HostVector(m_cells[3], m_cells[7], m_cells[11]);

    public void SetTranslation(Vector Translation, bool ResetRotation = false)
    {
        if (ResetRotation)
        {
            m_cells = Identity();
        }

        m_cells[3] = Translation.X;
        m_cells[7] = Translation.Y;
        m_cells[11] = Translation.Z;
    }

    public Matrix Copy() => new HostMatrix(m_cells);

    public bool IsIdentity => m_cells.Zip(Identity(), (a, b) => Math.Abs(a - b) < 1e-12).All(same => same);

    /// <summary>This matrix becomes Matrix x this: first this transformation, then the given one.</summary>
    public void TransformBy(Matrix Matrix)
    {
        double[] a = Cells(Matrix);
        double[] b = m_cells;
        double[] result = new double[16];
        for (int row = 0; row < 4; row++)
        {
            for (int column = 0; column < 4; column++)
            {
                double sum = 0;
                for (int k = 0; k < 4; k++)
                {
                    sum += a[row * 4 + k] * b[k * 4 + column];
                }

                result[row * 4 + column] = sum;
            }
        }

        m_cells = result;
    }

    /// <summary>Inverts a rigid transformation (rotation and translation).</summary>
    public void Invert()
    {
        double[] m = m_cells;
        double[] result = Identity();
        for (int row = 0; row < 3; row++)
        {
            for (int column = 0; column < 3; column++)
            {
                result[row * 4 + column] = m[column * 4 + row];
            }
        }

        for (int row = 0; row < 3; row++)
        {
            result[row * 4 + 3] = -(result[row * 4] * m[3] + result[row * 4 + 1] * m[7] + result[row * 4 + 2] * m[11]);
        }

        m_cells = result;
    }
}

public class HostBox : Box
{
    public HostBox(Point minPoint, Point maxPoint)
    {
        MinPoint = minPoint;
        MaxPoint = maxPoint;
    }

    public Point MinPoint { get; private set; }
    public Point MaxPoint { get; private set; }

    public void Extend(Point Point)
    {
        MinPoint = new HostPoint(Math.Min(MinPoint.X, Point.X), Math.Min(MinPoint.Y, Point.Y), Math.Min(MinPoint.Z, Point.Z));
        MaxPoint = new HostPoint(Math.Max(MaxPoint.X, Point.X), Math.Max(MaxPoint.Y, Point.Y), Math.Max(MaxPoint.Z, Point.Z));
    }

    public Box Copy() => new HostBox(MinPoint.Copy(), MaxPoint.Copy());
}

public class HostColor : Inventor.Color
{
    public HostColor(byte red, byte green, byte blue, double opacity = 1)
    {
        Red = red;
        Green = green;
        Blue = blue;
        Opacity = opacity;
    }

    public byte Red { get; set; }
    public byte Green { get; set; }
    public byte Blue { get; set; }
    public double Opacity { get; set; }

    public System.Drawing.Color ToDrawingColor() =>
        System.Drawing.Color.FromArgb((int)Math.Round(Math.Max(0, Math.Min(1, Opacity)) * 255), Red, Green, Blue);

    public override string ToString() => $"RGB({Red}, {Green}, {Blue})";
}

/// <summary>The host's NameValueMap, handed to event handlers as their context; none of them reads it.</summary>
public class HostNameValueMap : NameValueMap
{
}

public class HostObjectCollection : ObjectCollection
{
    private readonly List<object> m_items = new();

    public int Count => m_items.Count;

    public void Add(object Entity) => m_items.Add(Entity);

    public IEnumerator GetEnumerator() => m_items.ToList().GetEnumerator();
}

public class HostObjectsEnumerator : HostList<object>, ObjectsEnumerator
{
    public HostObjectsEnumerator(IEnumerable<object> items)
        : base(items)
    {
    }
}

public class HostTransientGeometry : TransientGeometry
{
    public Vector CreateVector(double XCoord = 0, double YCoord = 0, double ZCoord = 0) => new HostVector(XCoord, YCoord, ZCoord);
}

public class HostTransientObjects : TransientObjects
{
    public ObjectCollection CreateObjectCollection(object ObjectsEnumerator)
    {
        var collection = new HostObjectCollection();
        if (!HostErrors.IsMissing(ObjectsEnumerator) && ObjectsEnumerator is IEnumerable items)
        {
            foreach (object item in items)
            {
                collection.Add(item);
            }
        }

        return collection;
    }

    public Inventor.Color CreateColor(byte Red, byte Green, byte Blue, double Opacity = 1) => new HostColor(Red, Green, Blue, Opacity);
}

/// <summary>
/// Transactions, one open at a time. The stand-in's undoable changes (occurrences added or replaced, constraints
/// added or deleted, joints added) are recorded in the open transaction; Abort undoes them. Changes inside a
/// transaction are announced once, when it ends.
/// </summary>
public class HostTransactionManager : TransactionManager
{
    private readonly HostApplication m_application;

    internal HostTransactionManager(HostApplication application)
    {
        m_application = application;
    }

    public ObjectTypeEnum Type => HostErrors.Named<ObjectTypeEnum>("kTransactionManagerObject");

    /// <summary>Every transaction started, in order, with its final state.</summary>
    public List<HostTransaction> Transactions { get; } = new();

    /// <summary>The open transaction, or null.</summary>
    public HostTransaction? CurrentTransaction { get; private set; }

    /// <summary>
    /// Asked as a transaction ends: an exception it returns is thrown from End and the transaction stays open, as
    /// when the host cannot recompute the model at the end of a transaction. Null (the default) lets every End pass.
    /// </summary>
    public Func<HostTransaction, Exception?>? EndCheck { get; set; }

    public Transaction StartTransaction(_Document Document, string DisplayName)
    {
        var transaction = new HostTransaction(this, Document, DisplayName);
        Transactions.Add(transaction);
        CurrentTransaction = transaction;
        return transaction;
    }

    private int m_suspended;

    /// <summary>Keeps an undo step in the open transaction; outside any transaction, or while a document is read, nothing is kept.</summary>
    internal void Record(string what, Action undo)
    {
        if (m_suspended == 0)
        {
            CurrentTransaction?.Steps.Add((what, undo));
        }
    }

    /// <summary>While a document is read from its file (during a transaction, e.g. one a Replace opens), its making is not undone step by step.</summary>
    internal IDisposable Suspend()
    {
        m_suspended++;
        return new Resume(this);
    }

    private sealed class Resume : IDisposable
    {
        private HostTransactionManager? m_manager;

        public Resume(HostTransactionManager manager) => m_manager = manager;

        public void Dispose()
        {
            if (m_manager != null)
            {
                m_manager.m_suspended--;
                m_manager = null;
            }
        }
    }

    internal void End(HostTransaction transaction)
    {
        if (EndCheck?.Invoke(transaction) is { } failure)
        {
            throw failure;
        }

        CurrentTransaction = null;
        transaction.State = "Ended";
        if (transaction.Document is HostDocument document)
        {
            m_application.Events.RaiseDocumentChange(document, EventTimingEnum.kAfter, CommandTypesEnum.kShapeEditCmdType, new HostNameValueMap());
        }
    }

    internal void Abort(HostTransaction transaction)
    {
        CurrentTransaction = null;
        for (int step = transaction.Steps.Count - 1; step >= 0; step--)
        {
            transaction.Steps[step].Undo();
        }

        transaction.Undone.AddRange(transaction.Steps.Select(step => step.What).Reverse());
        transaction.Steps.Clear();
        transaction.State = "Aborted";
    }
}

public class HostTransaction : Transaction
{
    private readonly HostTransactionManager m_manager;

    internal HostTransaction(HostTransactionManager manager, _Document document, string displayName)
    {
        m_manager = manager;
        Document = document;
        DisplayName = displayName;
    }

    public ObjectTypeEnum Type => HostErrors.Named<ObjectTypeEnum>("kTransactionObject");

    public _Document Document { get; }

    public string DisplayName { get; }

    /// <summary>"Open", "Ended" or "Aborted".</summary>
    public string State { get; internal set; } = "Open";

    /// <summary>The undo steps kept while open.</summary>
    internal List<(string What, Action Undo)> Steps { get; } = new();

    /// <summary>What an Abort undid, last change first (e.g. "add Post:5").</summary>
    public List<string> Undone { get; } = new();

    public void End()
    {
        CheckOpen();
        m_manager.End(this);
    }

    public void Abort()
    {
        CheckOpen();
        m_manager.Abort(this);
    }

    private void CheckOpen()
    {
        if (State != "Open")
        {
            throw HostErrors.Failed($"Transaction '{DisplayName}' is already {State.ToLowerInvariant()}.");
        }
    }

    public override string ToString() => $"{DisplayName} ({State})";
}

/// <summary>
/// The B-rep modeller as far as the stand-in's box bodies go: Copy makes a transient body of a body's box (a proxy's
/// in the assembly's coordinates), and a union makes the box around both.
/// </summary>
public class HostTransientBRep : TransientBRep
{
    public SurfaceBody Copy(object Entity) => Entity switch
    {
        HostSurfaceBody body => new HostTransientBody(Vec3.Of(body.RangeBox.MinPoint), Vec3.Of(body.RangeBox.MaxPoint)),
        HostSurfaceBodyProxy proxy => HostTransientBody.Around(proxy.Native, BodyPlacement.Of(proxy.Occurrence)),
        HostTransientBody transient => new HostTransientBody(transient.Min, transient.Max),
        _ => throw HostErrors.InvalidArgument($"TransientBRep.Copy takes a body, not {Entity}."),
    };

    public void DoBoolean(SurfaceBody BlankBody, SurfaceBody ToolBody, BooleanTypeEnum BooleanType)
    {
        if (BlankBody is not HostTransientBody blank || ToolBody is not HostTransientBody tool)
        {
            throw HostErrors.InvalidArgument("DoBoolean works on transient bodies (TransientBRep.Copy).");
        }

        if (BooleanType != BooleanTypeEnum.kBooleanTypeUnion)
        {
            throw new NotSupportedException("The stand-in's B-rep does unions only.");
        }

        blank.Min = new Vec3(Math.Min(blank.Min.X, tool.Min.X), Math.Min(blank.Min.Y, tool.Min.Y), Math.Min(blank.Min.Z, tool.Min.Z));
        blank.Max = new Vec3(Math.Max(blank.Max.X, tool.Max.X), Math.Max(blank.Max.Y, tool.Max.Y), Math.Max(blank.Max.Z, tool.Max.Z));
    }
}

/// <summary>A transient solid: an axis-aligned box from Min to Max (cm). It has no faces.</summary>
public class HostTransientBody : SurfaceBody
{
    public HostTransientBody(Vec3 min, Vec3 max)
    {
        Min = min;
        Max = max;
    }

    internal static HostTransientBody Around(HostSurfaceBody body, BodyPlacement placement)
    {
        Vec3 size = body.Size;
        var corners = (from x in new[] { 0, size.X } from y in new[] { 0, size.Y } from z in new[] { 0, size.Z }
                       select placement.PointToOuter(new Vec3(x, y, z))).ToList();
        return new HostTransientBody(
            new Vec3(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Min(c => c.Z)),
            new Vec3(corners.Max(c => c.X), corners.Max(c => c.Y), corners.Max(c => c.Z)));
    }

    public Vec3 Min { get; internal set; }

    public Vec3 Max { get; internal set; }

    public Faces Faces => new HostFaces(Enumerable.Empty<Face>());

    public bool IsSolid => true;

    public object Parent => null!;

    public OrientedBox OrientedMinimumRangeBox => new HostOrientedBox(Max - Min);

    public void FindUsingRay(Point RayStartPoint, UnitVector RayDirection, double Radius, out ObjectsEnumerator FoundEntities,
        out ObjectsEnumerator LocationPoints, bool FindFirstOnly = false) =>
        throw new NotSupportedException("The stand-in's transient bodies take no ray casts.");
}
