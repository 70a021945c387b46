using System.Collections.Generic;
using Inventor;

namespace ToolsModule;

/// <summary>
/// One row in the Copy-with-Mates table: a constraint or joint with its offset parameter.
/// </summary>
internal sealed class CopyWithMatesRow
{
    /// <summary>
    /// Whether this row is checked.
    /// </summary>
    internal bool IsChecked { get; set; } = true;

    /// <summary>
    /// Kind and UnitsType are fixed by this constructor. The display name, constraint, joint and
    /// offset parameter can be reassigned afterwards.
    /// </summary>
    internal CopyWithMatesRow(
        string displayName,
        CopyWithMatesRowKind kind,
        AssemblyConstraint? constraint,
        AssemblyJoint? joint,
        Parameter? offsetParameter,
        UnitsTypeEnum unitsType)
    {
        DisplayName = displayName;
        Kind = kind;
        Constraint = constraint;
        Joint = joint;
        OffsetParameter = offsetParameter;
        UnitsType = unitsType;
    }

    internal string DisplayName { get; set; }
    internal CopyWithMatesRowKind Kind { get; }
    internal AssemblyConstraint? Constraint { get; set; }
    internal AssemblyJoint? Joint { get; set; }
    internal Parameter? OffsetParameter { get; set; }
    internal UnitsTypeEnum UnitsType { get; }
    /// <summary>
    /// The constructor never sets this, so it stays null until assigned.
    /// </summary>
    internal byte[]? ReferenceKey { get; set; }
}

/// <summary>
/// Result of a Copy with Mates invocation — the new occurrence, counts of re-created and
/// skipped constraints and joints, the rows, and an optional note.
/// </summary>
internal sealed record CopyWithMatesResult(
    ComponentOccurrence NewOccurrence,
    int ConstraintsRecreated,
    int ConstraintsSkipped,
    int JointsRecreated,
    int JointsSkipped,
    IReadOnlyList<CopyWithMatesRow> Rows,
    string? Note = null);
