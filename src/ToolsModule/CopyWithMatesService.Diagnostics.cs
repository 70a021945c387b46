using System;
using System.Reflection;
using Inventor;

namespace ToolsModule
{
    internal static partial class CopyWithMatesService
    {
        // ============================================================
        // MODEL-AGNOSTIC DIAGNOSTIC DUMPS
        //
        // These exist to settle, with data, which constraint properties
        // actually disagree when copies flip - across ANY assembly,
        // since the target model is unknown.
        //
        // Entity reads are wrapped defensively: for constraints whose
        // entities live in SUBCOMPONENTS (side 2 = '.Occurrence'
        // suffixed name), EntityOne/TwoInferredType and SolutionType
        // may THROW COMException.
        // ============================================================
        private static ComponentOccurrence GetJointSideOccurrence(AssemblyJoint joint, bool originTwo, Action<string> log = null)
        {
            ComponentOccurrence occurrence = null;
            try
            {
                // AssemblyJoint.OccurrenceOne/Two also throws COMException(s) on
                // certain joint types (Tangent, etc.) when an origin is
                // contributed by a subcomponent - same pattern as
                // AssemblyConstraint entity reads.
                occurrence = originTwo ? joint.OccurrenceTwo : joint.OccurrenceOne;
            }
            catch (Exception ex)
            {
                if (log != null)
                    log($"GetJointSideOccurrence: Occurrence{(originTwo ? "Two" : "One")} read failed on '{SafeJointName(joint)}': {ex.Message}");
            }

            if (occurrence != null)
                return occurrence;

            // Stays null if the definition or origin read throws, in which case the method returns
            // null rather than propagating.
            object originObject = null;
            try
            {
                AssemblyJointDefinition def = joint.Definition;
                GeometryIntent origin = originTwo ? def.OriginTwo : def.OriginOne;
                originObject = origin != null ? origin.Geometry : null;
            }
            catch (Exception ex)
            {
                if (log != null)
                    log("GetJointSideOccurrence: origin geometry read failed on '" + SafeJointName(joint) + "': " + ex.Message);
            }

            // Falls back to the origin geometry's containing occurrence only when the direct read
            // failed or returned null, so a side is still attributed when OccurrenceOne/Two throws
            // for subcomponent-contributed origins.
            return originObject != null ? GetContainingOccurrence(originObject, log) : null;
        }

        /// <summary>
        /// Distinguishes a null name ("&lt;unnamed&gt;") from a failed read ("&lt;unknown&gt;") so
        /// logs show which happened.
        /// </summary>
        private static string SafeConstraintName(AssemblyConstraint constraint)
        { try { return constraint.Name ?? "<unnamed>"; } catch { return "<unknown>"; } }

        private static string SafeJointName(AssemblyJoint joint)
        { try { return joint.Name ?? "<unnamed>"; } catch { return "<unknown>"; } }

        private static string SafeName(ComponentOccurrence occurrence)
        {
            if (occurrence == null) return "<null>";
            // Null occurrence, which is common when a side cannot be resolved, and a throwing Name
            // read produce different markers.
            try { return occurrence.Name; } catch { return "<name error>"; }
        }

        private static string TypeName(object value)
        {
            // Uses the runtime type, which for COM objects may be a generic wrapper name rather
            // than the Inventor interface.
            return value == null ? "<null>" : value.GetType().Name ?? "<null>";
        }

        // Does the FIRST-LEVEL occurrence list (ComponentDefinition.Occurrences) contain this
        // occurrence? Name-matching fallback covers any occurrence-proxy identity
        // difference.
        private static bool IsFirstLevelOccurrence(AssemblyDocument assemblyDocument, ComponentOccurrence occurrence)
        {
            // Only the top-level Occurrences collection is walked; nested occurrences are never
            // visited.
            foreach (ComponentOccurrence candidate in assemblyDocument.ComponentDefinition.Occurrences)
            {
                // Name equality is ordinal and case-sensitive. It applies only to an occurrence
                // without a parent occurrence, as a nested one may share a first-level name.
                if (ReferenceEquals(candidate, occurrence)
                    || (occurrence.ParentOccurrence is null
                        && string.Equals(candidate.Name, occurrence.Name, StringComparison.Ordinal)))
                    return true;
            }
            return false;
        }

        private static void LogConstraintDiagnostic(AssemblyConstraint constraint, ComponentOccurrence source, Action<string> log)
        {
            // Any unguarded read (constraint.Type, an unwrapped inferred type) lands in the catch,
            // so one bad constraint never stops the caller's loop.
            try
            {
                string name = constraint.Name ?? string.Empty;
                string constraintType = constraint.Type.ToString();

                // Entity reads may throw COMException for constraints
                // referencing subcomponent entities (side 2 named with a
                // '.Occurrence' suffix).
                ComponentOccurrence occurrence1 = GetConstraintSideOccurrence(constraint, false, log);
                ComponentOccurrence occurrence2 = GetConstraintSideOccurrence(constraint, true, log);
                object entity1 = TryGetConstraintEntity(constraint, false, log);
                object entity2 = TryGetConstraintEntity(constraint, true, log);

                // Reports which side the source occurrence sits on; "Neither" means both sides
                // resolved elsewhere or to null, which is itself a useful signal when a copy
                // flips.
                string sourceSide = SameOccurrence(occurrence1, source)
                    ? "One"
                    : SameOccurrence(occurrence2, source)
                    ? "Two"
                    : "Neither";
                string ent1Desc = DescribeEntity(entity1);
                string ent2Desc = DescribeEntity(entity2);
                string occ1 = SafeName(occurrence1);
                string occ2 = SafeName(occurrence2);

                // Model-agnostic: reads in the detail block are
                // SafeRead-wrapped where they may throw, so an unevaluable
                // property is logged distinctly instead of aborting the
                // whole dump.
                string suppressed = SafeRead(() => constraint.Suppressed, "?");
                string detail = "";
                MateConstraint mate = constraint as MateConstraint;
                if (mate != null)
                {
                    // Unlike the other branches, the inferred-type and solution-type reads here
                    // are not SafeRead-wrapped, so a throw on a subcomponent-entity mate drops the
                    // whole detail and falls to the outer catch, logging only "dump failed".
                    detail = $" offsetExpr={SafeExpr(mate.Offset)} inf1={mate.EntityOneInferredType} inf2={mate.EntityTwoInferredType} sol={mate.SolutionType} surf1={SafeSurface(entity1)} surf2={SafeSurface(entity2)}";
                }
                else
                {
                    FlushConstraint flush = constraint as FlushConstraint;
                    if (flush != null)
                    {
                        detail = $" offsetExpr={SafeExpr(flush.Offset)}";
                    }
                    else
                    {
                        AngleConstraint angle = constraint as AngleConstraint;
                        if (angle != null)
                        {
                            // The reference vector owner is derived from the vector entity itself;
                            // when it is not an occurrence, SafeGetOccurrence receives null plus
                            // the raw entity.
                            string refVecOwner = SafeName(SafeGetOccurrence(angle.ReferenceVectorEntity as ComponentOccurrence, angle.ReferenceVectorEntity));
                            detail = $" angleExpr={SafeExpr(angle.Angle)} sol={angle.SolutionType} refVec={TypeName(angle.ReferenceVectorEntity)} refVecOwner={refVecOwner}";
                        }
                        else
                        {
                            InsertConstraint insert = constraint as InsertConstraint;
                            if (insert != null)
                            {
                                // AxesOpposed and LockRotation go through SafeRead so an
                                // unreadable flag logs "?" instead of aborting the dump.
                                detail = $" distExpr={SafeExpr(insert.Distance)} axesOpposed={SafeRead(() => insert.AxesOpposed, "?")} lockRot={SafeRead(() => insert.LockRotation, "?")}";
                            }
                            else
                            {
                                TangentConstraint tangent = constraint as TangentConstraint;
                                if (tangent != null)
                                {
                                    detail = " offsetExpr=" + SafeExpr(tangent.Offset) +
                                        " inside=" + SafeRead(() => tangent.InsideTangency, "?");
                                }
                            }
                        }
                    }
                }

                if (log != null)
                    log($"CopyWithMates.ConstraintInfo: '{name}' type={constraintType} sourceSide={sourceSide} ent1={ent1Desc}({occ1}) ent2={ent2Desc}({occ2}) suppressed={suppressed}{detail}");
            }
            catch (Exception ex)
            {
                if (log != null) log("CopyWithMates.ConstraintInfo: dump failed: " + ex.Message);
            }
        }

        private static void LogJointDiagnostic(AssemblyJoint joint, Action<string> log)
        {
            // Same contract as the constraint dump: failures are logged, never thrown.
            try
            {
                AssemblyJointDefinition def = joint.Definition;
                GeometryIntent origin1 = def.OriginOne;
                GeometryIntent origin2 = def.OriginTwo;

                string origin1Desc = TypeName(origin1 != null ? origin1.Geometry : null);
                string origin2Desc = TypeName(origin2 != null ? origin2.Geometry : null);
                ComponentOccurrence joint1 = GetJointSideOccurrence(joint, false, log);
                ComponentOccurrence joint2 = GetJointSideOccurrence(joint, true, log);
                string occ1 = SafeName(joint1);
                string occ2 = SafeName(joint2);

                // Model-agnostic: flips, gap, positions and position
                // limits show whether a joint's motion range or reference
                // direction disagrees between source and copy.
                string detail =
                    $"flipOrigin={SafeRead(() => def.FlipOriginDirection, "?")} flipAlign={SafeRead(() => def.FlipAlignmentDirection, "?")} " +
                    $"gap={SafeRead(() => (object)def.Gap, "?")} linPos={SafeRead(() => (object)def.LinearPosition, "?")} angPos={SafeRead(() => (object)def.AngularPosition, "?")} " +
                    $"hasLinLimits={SafeRead(() => def.HasLinearPositionStartLimit, "?")}/{SafeRead(() => def.HasLinearPositionEndLimit, "?")} " +
                    $"hasAngLimits={SafeRead(() => def.HasAngularPositionLimits, "?")}";

                // The joint name here is read directly rather than through SafeJointName, so a
                // failing Name read ends in the catch below rather than a placeholder.
                if (log != null)
                    log($"CopyWithMates.JointInfo: '{joint.Name}' type={def.JointType} " +
                        $"origin1={origin1Desc}({occ1}) origin2={origin2Desc}({occ2}) " +
                        detail);
            }
            catch (Exception ex)
            {
                if (log != null) log("CopyWithMates.JointInfo: dump failed: " + ex.Message);
            }
        }

        private static string SafeExpr(Parameter parameter)
        {
            // A null parameter and a null expression both log "<null>"; a throwing read yields
            // "<error:...>" so the two cases stay distinguishable.
            try { return (parameter != null ? parameter.Expression : null) ?? "<null>"; }
            catch (Exception ex) { return "<error:" + ex.Message + ">"; }
        }

        // The symmetry plane may be a subcomponent face (an occurrence
        // reference or origin face mid-tree). If SymmetryPlane resolves
        // into the SOURCE component it is remapped into the COPY -
        // otherwise the copy would carry a live reference back to the
        // original component. Returns Missing when there is no plane.
        private static object ResolveSymmetryPlane(AssemblySymmetryConstraint s, ComponentOccurrence source, ComponentOccurrence copy, Action<string> log, string constraintName)
        {
            // This read is not wrapped; a throw propagates to the caller.
            object plane = s.SymmetryPlane;
            // Type.Missing rather than null is returned so callers can pass it straight into COM
            // optional parameters.
            if (plane == null) return Type.Missing;
            ComponentOccurrence owner = GetContainingOccurrence(plane, log);
            // Planes owned by any occurrence other than the source, or by none, are returned
            // unchanged and keep referring to their original owner.
            if (owner != null && SameOccurrence(owner, source))
                return ResolveEntityForOccurrence(plane, source, copy, log, constraintName ?? "<symmetry>");
            return plane;
        }
    }
}
