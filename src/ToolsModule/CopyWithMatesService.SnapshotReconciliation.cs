using System;
using System.Collections.Generic;

namespace ToolsModule;

internal static partial class CopyWithMatesService
{
    /// <summary>
    /// Reconciles the constraint / joint rows captured earlier against the
    /// assembly's CURRENT state. Re-walking the constraints and joints that
    /// touch the occurrence refreshes the existing rows and surfaces any
    /// entity that was not captured the first time.
    /// </summary>
    /// <remarks>
    /// Reconciliation rules:
    /// 1. Match existing rows to live entities by reference key first;
    ///    fall back to name match when no entity is found by key.
    /// 2. Refresh the row's offset parameter, displayed name, and
    ///    suppression state from the live entity.
    /// 3. Append newly-seen entities as fresh rows.
    /// 4. Drop rows whose entity can no longer be found (no match by
    ///    either key path).
    /// </remarks>
    internal static IReadOnlyList<CopyWithMatesRow> ReconcileAgainstSnapshot(
        Inventor.AssemblyDocument assemblyDocument,
        Inventor.ComponentOccurrence occurrence,
        IEnumerable<CopyWithMatesRow> existingRows,
        Action<string> log)
    {
        // Walk the live constraint set again and build a fresh map
        // keyed by reference key (or name fallback).
        var byReferenceKey = new Dictionary<string, object>(StringComparer.Ordinal);
        // Names are compared ordinally, so two entities whose names differ only by case stay
        // distinct keys.
        var byName = new Dictionary<string, object>(StringComparer.Ordinal);
        var allLiveObjects = new List<object>();

        foreach (Inventor.AssemblyConstraint constraint in assemblyDocument.ComponentDefinition.Constraints)
        {
            // A constraint is kept when either side resolves to the occurrence. Sides that cannot
            // be resolved return whatever GetConstraintSideOccurrence yields and simply fail the
            // comparison.
            var oneOccurrence = GetConstraintSideOccurrence(constraint, sideTwo: false, log);
            var twoOccurrence = GetConstraintSideOccurrence(constraint, sideTwo: true, log);
            if (!SameOccurrence(oneOccurrence, occurrence) &&
                !SameOccurrence(twoOccurrence, occurrence))
                continue;

            allLiveObjects.Add(constraint);
            var key = CaptureReferenceKey(assemblyDocument, constraint, log);
            // An empty or null key is never stored. Such an entity can then only be matched by
            // name.
            if (key is { Length: > 0 })
                byReferenceKey[Convert.ToHexString(key)] = constraint;
            if (!string.IsNullOrEmpty(constraint.Name))
                byName[constraint.Name] = constraint;
        }

        // Joints share both maps with constraints, so a joint and a constraint with the same name
        // overwrite each other in byName.
        foreach (Inventor.AssemblyJoint joint in assemblyDocument.ComponentDefinition.Joints)
        {
            var oneOccurrence = GetJointSideOccurrence(joint, originTwo: false, log);
            var twoOccurrence = GetJointSideOccurrence(joint, originTwo: true, log);
            if (!SameOccurrence(oneOccurrence, occurrence) &&
                !SameOccurrence(twoOccurrence, occurrence))
                continue;

            allLiveObjects.Add(joint);
            var key = CaptureReferenceKey(assemblyDocument, joint, log);
            if (key is { Length: > 0 })
                byReferenceKey[Convert.ToHexString(key)] = joint;
            if (!string.IsNullOrEmpty(joint.Name))
                byName[joint.Name] = joint;
        }

        // Project existing rows onto live entities, dropping any whose
        // underlying entity can no longer be found.
        var reconciled = new List<CopyWithMatesRow>();
        // Identity comparison keeps distinct COM wrappers apart even if they override Equals.
        var seenLiveObjects = new HashSet<object>(ReferenceEqualityComparer.Instance);

        foreach (var row in existingRows)
        {
            object liveEntity = null;
            // The key is tried first. A row with a stale key still falls through to the name
            // lookup, because a failed TryGetValue leaves liveEntity null.
            if (row.ReferenceKey is { Length: > 0 } &&
                byReferenceKey.TryGetValue(Convert.ToHexString(row.ReferenceKey), out liveEntity))
            {
                // resolved by reference key
            }
            else if (!string.IsNullOrEmpty(row.DisplayName) &&
                     byName.TryGetValue(row.DisplayName, out liveEntity))
            {
                // resolved by name as a fallback
            }

            if (liveEntity is null)
            {
                // Entity can no longer be found; skip the row.
                continue;
            }

            // This set also feeds the append pass below, so a matched entity is never appended a
            // second time.
            if (!seenLiveObjects.Add(liveEntity))
            {
                // Two rows resolved to the same live entity. Drop the
                // duplicate to avoid double-emit.
                if (log is not null) log($"CopyWithMatesService: dropped duplicate row for '{row.DisplayName}'.");
                continue;
            }

            // The row object is mutated in place and returned. Callers holding the original rows
            // see the refreshed values.
            ApplySnapshotToRow(row, liveEntity, assemblyDocument, log);
            reconciled.Add(row);
        }

        // Append newly-discovered constraints / joints so the user sees
        // them in the dialog.
        foreach (var liveEntity in allLiveObjects)
        {
            // Append order follows the walk: constraints first, then joints, each in collection
            // order.
            if (seenLiveObjects.Contains(liveEntity))
                continue;

            if (liveEntity is Inventor.AssemblyConstraint constraint)
            {
                reconciled.Add(BuildConstraintRow(constraint));
            }
            else if (liveEntity is Inventor.AssemblyJoint joint)
            {
                reconciled.Add(BuildJointRow(joint));
            }
        }

        return reconciled;
    }

    private static void ApplySnapshotToRow(
        CopyWithMatesRow row,
        object live,
        Inventor.AssemblyDocument assemblyDocument,
        Action<string> log)
    {
        if (live is Inventor.AssemblyConstraint constraint)
        {
            row.Constraint = constraint;
            row.Joint = null;
            // A null live name keeps the old display name rather than blanking it.
            row.DisplayName = constraint.Name ?? row.DisplayName;
            // Checked state mirrors suppression. Any choice the user made on the row is
            // overwritten by the live state.
            row.IsChecked = !constraint.Suppressed;
            // Only constraints carry an offset parameter; the joint branch clears it.
            row.OffsetParameter = GetConstraintOffsetParameter(constraint);
        }
        else if (live is Inventor.AssemblyJoint joint)
        {
            row.Joint = joint;
            row.Constraint = null;
            row.DisplayName = joint.Name ?? row.DisplayName;
            row.IsChecked = !joint.Suppressed;
            row.OffsetParameter = null;
        }

        // The key is recaptured so the next reconcile matches on the current key. This uses
        // CaptureReferenceKey, unlike the new rows built below, which use
        // CaptureReferenceKeyBytes.
        row.ReferenceKey = CaptureReferenceKey(assemblyDocument, live, log);
    }

    private static CopyWithMatesRow BuildConstraintRow(Inventor.AssemblyConstraint constraint)
    {
        var kind = ClassifyConstraintKind(constraint);
        var offset = GetConstraintOffsetParameter(constraint);
        // Angle constraints show their offset in radians. Every other kind uses the document's
        // display length units.
        var units = IsAngleConstraint(constraint)
            ? Inventor.UnitsTypeEnum.kRadianAngleUnits
            : Inventor.UnitsTypeEnum.kDefaultDisplayLengthUnits;
        var referenceKey = CaptureReferenceKeyBytes(constraint);

        // A null name becomes empty, so the row can never be matched by name later.
        return new CopyWithMatesRow(constraint.Name ?? string.Empty, kind, constraint, null, offset, units)
        {
            ReferenceKey = referenceKey,
            IsChecked = !constraint.Suppressed
        };
    }

    private static CopyWithMatesRow BuildJointRow(Inventor.AssemblyJoint joint)
    {
        var referenceKey = CaptureReferenceKeyBytes(joint);
        // Joints do not have an associated offset parameter the way mates
        // and flush constraints do, so the row is built without one.
        return new CopyWithMatesRow(
            joint.Name ?? string.Empty,
            CopyWithMatesRowKind.Joint,
            null,
            joint,
            null,
            Inventor.UnitsTypeEnum.kDefaultDisplayLengthUnits)
        {
            ReferenceKey = referenceKey,
            IsChecked = !joint.Suppressed
        };
    }

    private static byte[] CaptureReferenceKeyBytes(object constraintOrJoint)
    {
        try
        {
            // GetReferenceKey fills the array through ref. Starting from an empty array rather
            // than null lets the call size it.
            var key = Array.Empty<byte>();
            switch (constraintOrJoint)
            {
                case Inventor.AssemblyConstraint c:
                    c.GetReferenceKey(ref key, 0);
                    break;
                case Inventor.AssemblyJoint j:
                    j.GetReferenceKey(ref key, 0);
                    break;
                default:
                    // Any object that is neither a constraint nor a joint yields an empty key,
                    // which the lookups treat as "no key".
                    return Array.Empty<byte>();
            }
            return key ?? Array.Empty<byte>();
        }
        catch
        {
            return Array.Empty<byte>();
        }
    }

    private static bool IsAngleConstraint(Inventor.AssemblyConstraint constraint)
    {
        try
        {
            return constraint.Type == Inventor.ObjectTypeEnum.kAngleConstraintObject;
        }
        catch
        {
            return false;
        }
    }

    private static CopyWithMatesRowKind ClassifyConstraintKind(Inventor.AssemblyConstraint constraint)
    {
        try
        {
            return constraint.Type switch
            {
                Inventor.ObjectTypeEnum.kMateConstraintObject => CopyWithMatesRowKind.Mate,
                Inventor.ObjectTypeEnum.kFlushConstraintObject => CopyWithMatesRowKind.Flush,
                Inventor.ObjectTypeEnum.kAngleConstraintObject => CopyWithMatesRowKind.Angle,
                Inventor.ObjectTypeEnum.kInsertConstraintObject => CopyWithMatesRowKind.Insert,
                Inventor.ObjectTypeEnum.kTangentConstraintObject => CopyWithMatesRowKind.Tangent,
                _ => CopyWithMatesRowKind.Other
            };
        }
        catch
        {
            return CopyWithMatesRowKind.Other;
        }
    }

    /// <summary>
    /// Returns the first ordinal name match, checking constraints before joints, or null when
    /// nothing matches.
    /// </summary>
    private static object? FindConstraintOrJointByName(
        Inventor.AssemblyDocument assemblyDocument,
        string name,
        Action<string> log)
    {
        foreach (Inventor.AssemblyConstraint constraint in assemblyDocument.ComponentDefinition.Constraints)
        {
            if (string.Equals(constraint.Name, name, StringComparison.Ordinal))
                return constraint;
        }

        foreach (Inventor.AssemblyJoint joint in assemblyDocument.ComponentDefinition.Joints)
        {
            if (string.Equals(joint.Name, name, StringComparison.Ordinal))
                return joint;
        }

        return null;
    }
}
