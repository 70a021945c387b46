/*
 * Supports copying assembly constraints and joints with their mates in Inventor: it classifies
 * geometry, picks collision-free names, and works out which side of a row's constraint or joint
 * lies on the part that was not copied. Retargeting captures a constraint's settings and entities,
 * deletes it, and re-adds it with a new other-side entity; if the re-add returns null, the
 * original is re-added from the captured data. Persisted rows are rebound by reference key, or by
 * name when they have no key, and document constraints and joints touching an occurrence are
 * turned into new rows. Several methods mutate the shared CopyWithMatesRow (Constraint, Joint,
 * OffsetParameter, ReferenceKey, DisplayName, IsChecked), so callers see the updated row after
 * each call.
 */
using System;
using System.Collections.Generic;

namespace ToolsModule
{
    internal static partial class CopyWithMatesService
    {
        /// <summary>
        /// A null type matches none of the enum values, so every one of these predicates returns
        /// false for an entity whose type could not be read.
        /// </summary>
        private static bool IsWorkPlane(Inventor.ObjectTypeEnum? t) =>
            t == Inventor.ObjectTypeEnum.kWorkPlaneObject ||
            t == Inventor.ObjectTypeEnum.kWorkPlaneProxyObject;

        private static bool IsWorkAxis(Inventor.ObjectTypeEnum? t) =>
            t == Inventor.ObjectTypeEnum.kWorkAxisObject ||
            t == Inventor.ObjectTypeEnum.kWorkAxisProxyObject;

        /// <summary>
        /// Vertices count as points here, in both direct and proxy form, alongside work points.
        /// </summary>
        private static bool IsPoint(Inventor.ObjectTypeEnum? t) =>
            t == Inventor.ObjectTypeEnum.kWorkPointObject ||
            t == Inventor.ObjectTypeEnum.kWorkPointProxyObject ||
            t == Inventor.ObjectTypeEnum.kVertexObject ||
            t == Inventor.ObjectTypeEnum.kVertexProxyObject;

        // Determines whether a face is cylindrical, conical, or toroidal (i.e., points to a line)
        // so the preview can highlight the axis line rather than the 3D face.
        private static bool IsLineInferringFace(object entity)
        {
            if (entity == null) return false;
            try
            {
                // SurfaceType is read late-bound, so any entity lacking that property throws and
                // falls into the catch below, which reports it as not line-inferring.
                dynamic dyn = entity;
                Inventor.SurfaceTypeEnum surfaceType = (Inventor.SurfaceTypeEnum)dyn.SurfaceType;
                return surfaceType is Inventor.SurfaceTypeEnum.kCylinderSurface
                              or Inventor.SurfaceTypeEnum.kConeSurface
                              or Inventor.SurfaceTypeEnum.kTorusSurface;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a short label for logging: the Inventor object type name when GetEntityType
        /// yields one, otherwise the TypeName result, and "&lt;null&gt;" for no entity.
        /// </summary>
        private static string DescribeEntity(object entity)
        {
            if (entity is null)
            return "<null>";
            return GetEntityType(entity)?.ToString() ?? TypeName(entity);
        }

        // Best-effort setter guard: runs a single setter and logs a failure instead of
        // letting it abort the surrounding copy.
        private static void TrySet(Action action, Action<string> log, string description)
        {
            try
            {
                // Any exception is caught, including COM errors, so one failed setter never stops
                // the caller from running the remaining setters; the log delegate may be null.
                action();
            }
            catch (Exception setEx)
            {
                log?.Invoke($"Could not copy joint value '{description}': {setEx.Message}");
            }
        }

        // Renames the freshly-created constraint to match the source, picking the next free
        // name from the growing set of used names. If the rename fails, we leave whatever
        // Inventor assigned rather than aborting the copy.
        private static void SetCopiedName(
            Inventor.AssemblyConstraint copy,
            string sourceName,
            HashSet<string> usedNames,
            Action<string> log)
        {
            // Blank or whitespace source names are left alone, keeping whatever name Inventor
            // assigned.
            if (string.IsNullOrWhiteSpace(sourceName))
            return;
            try
            {
                // The name that was set is added to usedNames only after the setter succeeds, so
                // later copies in the same batch see it as taken while a failed rename reserves
                // nothing.
                copy.Name = NextAvailableName(usedNames, sourceName);
                usedNames.Add(copy.Name);
            }
            catch (Exception renameEx)
            {
                log?.Invoke($"Could not rename copied constraint '{sourceName}': {renameEx.Message}");
            }
        }

        private static void SetCopiedName(
            Inventor.AssemblyJoint copy,
            string sourceName,
            HashSet<string> usedNames,
            Action<string> log)
        {
            if (string.IsNullOrWhiteSpace(sourceName))
            return;
            try
            {
                copy.Name = NextAvailableName(usedNames, sourceName);
                usedNames.Add(copy.Name);
            }
            catch (Exception renameEx)
            {
                log?.Invoke($"Could not rename copied joint '{sourceName}': {renameEx.Message}");
            }
        }

        // Inventor displays constraint names like "Mate:5" / "Mate:6". We track used names
        // ourselves and, on a collision, treat the source name as "base" and increment its
        // existing `:N` suffix (or append `:2` when there is none).
        internal static string NextAvailableName(HashSet<string> usedNames, string sourceName)
        {
            // Lookup uses the set's own comparer; sets built by GetConstraintNameSet and
            // GetJointNameSet are ordinal, so "mate:5" and "Mate:5" count as different names.
            if (!usedNames.Contains(sourceName))
            return sourceName;
            string baseName = sourceName;
            int startNumber = 2;
            // Only the first colon is examined. Example with used {"Mate:5","Mate:6"} and source
            // "Mate:5": colon is 4, digits "5" parse to 5, base "Mate", start 6; "Mate:6" is
            // taken, so "Mate:7" is returned.
            int colon = sourceName.IndexOf(':');
            if (colon >= 0 && colon < sourceName.Length - 1)
            {
                int digitsStart = colon + 1;
                int digitsEnd = digitsStart;
                // Digits are scanned only up to the first non-digit, so "Mate:5:1" parses 5 and
                // yields base "Mate", while "Hole:x" has no digits and keeps the whole name as
                // base, giving "Hole:x:2".
                while (digitsEnd < sourceName.Length && sourceName[digitsEnd] >= '0' && sourceName[digitsEnd] <= '9')
                digitsEnd++;
                // A digit run too large for int fails TryParse, so the whole source name becomes
                // the base and numbering starts at 2.
                if (digitsEnd > digitsStart &&
                    int.TryParse(sourceName.Substring(digitsStart, digitsEnd - digitsStart), out int parsed))
                {
                    baseName = sourceName.Substring(0, colon);
                    startNumber = parsed + 1;
                }
            }
            // Cap the probe loop so a pathological collision set can't hang the copy.
            for (int i = startNumber; i < startNumber + 1000; i++)
            {
                string candidate = $"{baseName}:{i}";
                if (!usedNames.Contains(candidate))
                return candidate;
            }
            // Fallback — a unique tick suffix so we don't throw.
            return $"{baseName}:{Environment.TickCount % 100000}";
        }

        private static HashSet<string> GetConstraintNameSet(Inventor.AssemblyDocument assemblyDocument)
        {
            // Ordinal comparison makes name collisions case-sensitive; unnamed constraints are not
            // added.
            HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
            foreach (Inventor.AssemblyConstraint constraint in assemblyDocument.ComponentDefinition.Constraints)
            {
                if (!string.IsNullOrEmpty(constraint.Name))
                result.Add(constraint.Name);
            }
            return result;
        }

        private static HashSet<string> GetJointNameSet(Inventor.AssemblyDocument assemblyDocument)
        {
            // Same as the constraint set but over joints, used so copied joints get names unique
            // among existing joints.
            HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
            foreach (Inventor.AssemblyJoint joint in assemblyDocument.ComponentDefinition.Joints)
            {
                if (!string.IsNullOrEmpty(joint.Name))
                result.Add(joint.Name);
            }
            return result;
        }

        // Determines which entity on a row's constraint or joint refers to the other part,
        // given which side was copied. Constraints pick based on which side has
        // copiedOccurrence; if only one side has occurrence info, the other side is the
        // target. Joints prefer OriginTwo over OriginOne when neither side decides it.
        internal static object? GetOtherSideEntity(CopyWithMatesRow row, Inventor.ComponentOccurrence? copiedOccurrence)
        {
            try
            {
                // Both sides' occurrences and entities are read up front with a null log, so this
                // lookup is silent. Example: copied part A on side one, part B on side two gives
                // occTwo = B, which differs from A, so entityTwo is returned; with A on side two,
                // occOne = B wins and entityOne is returned.
                if (row.Constraint != null)
                {
                    Inventor.AssemblyConstraint constraint = row.Constraint;
                    Inventor.ComponentOccurrence? occOne = GetConstraintSideOccurrence(constraint, sideTwo: false, null);
                    Inventor.ComponentOccurrence? occTwo = GetConstraintSideOccurrence(constraint, sideTwo: true, null);
                    object? entityOne = TryGetConstraintEntity(constraint, sideTwo: false, null);
                    object? entityTwo = TryGetConstraintEntity(constraint, sideTwo: true, null);
                    if (occTwo != null && !SameOccurrence(occTwo, copiedOccurrence))
                    return entityTwo;
                    if (occOne != null && !SameOccurrence(occOne, copiedOccurrence))
                    return entityOne;
                    // Reached when neither side resolves to a different occurrence, for instance
                    // when both sides lack occurrence info or both match the copied one.
                    return entityTwo;
                }
                if (row.Joint != null)
                {
                    Inventor.AssemblyJoint joint = row.Joint;
                    Inventor.AssemblyJointDefinition def = joint.Definition;
                    Inventor.ComponentOccurrence? occOne = GetJointSideOccurrence(joint, originTwo: false, null);
                    Inventor.ComponentOccurrence? occTwo = GetJointSideOccurrence(joint, originTwo: true, null);
                    // Joints return the Geometry of the chosen origin rather than the origin
                    // itself, so callers receive a geometric entity comparable to a constraint
                    // entity.
                    if (occTwo != null && !SameOccurrence(occTwo, copiedOccurrence))
                    return def.OriginTwo?.Geometry;
                    if (occOne != null && !SameOccurrence(occOne, copiedOccurrence))
                    return def.OriginOne?.Geometry;
                    // If both or neither occurrence-check fired, prefer OriginTwo (target).
                    return def.OriginTwo?.Geometry ?? def.OriginOne?.Geometry;
                }
            }
            catch
            {
            }
            // Any exception during the lookup, and rows with neither a constraint nor a joint, end
            // here with null.
            return null;
        }

        /// <summary>
        /// Collects up to two entities to highlight for a row: both constraint sides, or both joint
        /// origin geometries. Null entries and duplicates are dropped, so a constraint whose two
        /// sides give the same object yields one entry.
        /// </summary>
        internal static IReadOnlyList<object> GetHighlightEntities(CopyWithMatesRow row)
        {
            ArgumentNullException.ThrowIfNull(row);

            List<object> result = new List<object>();
            try
            {
                if (row.Constraint != null)
                {
                    object? entityOne = TryGetConstraintEntity(row.Constraint, sideTwo: false, null);
                    object? entityTwo = TryGetConstraintEntity(row.Constraint, sideTwo: true, null);
                    AddDistinct(result, entityOne);
                    AddDistinct(result, entityTwo);
                }
                else if (row.Joint != null)
                {
                    Inventor.AssemblyJointDefinition definition = row.Joint.Definition;
                    AddDistinct(result, definition.OriginOne?.Geometry);
                    AddDistinct(result, definition.OriginTwo?.Geometry);
                }
            }
            catch
            {
            }

            return result;
        }

        private static void AddDistinct(List<object> entities, object? entity)
        {
            // Duplicate detection relies on List.Contains, which uses the entity's default
            // equality.
            if (entity == null || entities.Contains(entity))
            return;
            entities.Add(entity);
        }

        /// <summary>
        /// Retargets a row's constraint so its non-copied side uses newOtherEntity, returning true
        /// only when a replacement constraint was created and the row now points at it.
        /// </summary>
        internal static bool SetOtherSideEntity(
            CopyWithMatesRow row,
            object newOtherEntity,
            Inventor.ComponentOccurrence copiedOccurrence,
            Action<string>? log = null)
        {
            ArgumentNullException.ThrowIfNull(row);
            ArgumentNullException.ThrowIfNull(newOtherEntity);

            // Only rows carrying both a constraint and an offset parameter are retargeted; a
            // constraint row without OffsetParameter falls through to the final false.
            if (row.Constraint is Inventor.AssemblyConstraint constraint
                && row.OffsetParameter is Inventor.Parameter offset)
            {
                // A constraint whose parent document is not an assembly throws here, outside any
                // try, so the exception reaches the caller before anything is changed.
                Inventor.AssemblyDocument? assemblyDocument =
                    constraint.Parent.Document as Inventor.AssemblyDocument
                    ?? throw new InvalidOperationException(
                        "Could not resolve the assembly document for the constraint.");

                log?.Invoke($"SetOtherSideEntity: retargeting constraint '{constraint.Name}' (type {constraint.Type}).");

                // Determine which entity slot (1 or 2) is the "other" side relative to the
                // occurrence being copied. The copied-side entity stays; the other side
                // becomes newOtherEntity. The constraint's definition is captured before it is
                // deleted, then the constraint is recreated from that definition with the new
                // other-side entity.

                Inventor.ComponentOccurrence occOne = GetConstraintSideOccurrence(constraint, sideTwo: false, log);
                Inventor.ComponentOccurrence occTwo = GetConstraintSideOccurrence(constraint, sideTwo: true, log);
                // When side one's occurrence is not the copied one, slot one is the other side;
                // otherwise slot two is. The copied-side entity is then read from the opposite
                // slot.
                bool oneIsOther = !SameOccurrence(occOne, copiedOccurrence);

                object? copiedSideEntity = oneIsOther
                    ? TryGetConstraintEntity(constraint, sideTwo: true, log)
                    : TryGetConstraintEntity(constraint, sideTwo: false, log);
                if (copiedSideEntity is null)
                {
                    log?.Invoke($"SetOtherSideEntity: could not read the copied-side entity for '{constraint.Name}'.");
                    return false;
                }

                // The new entity goes into the same slot the old other-side entity held, keeping
                // slot order aligned with the captured per-slot settings such as
                // EntityOneInferredType and EntityTwoInferredType.
                object entityOne = oneIsOther ? newOtherEntity : copiedSideEntity;
                object entityTwo = oneIsOther ? copiedSideEntity : newOtherEntity;
                log?.Invoke($"SetOtherSideEntity: oneIsOther={oneIsOther}; entityOneType={TypeName(entityOne)}; entityTwoType={TypeName(entityTwo)}.");

                string originalName = constraint.Name;
                Inventor.ObjectTypeEnum originalType;

                ConstraintReaddSpec spec;
                object capturedOffset;
                object? originalOtherEntity;
                // Everything needed to rebuild is read here, before Delete, because the constraint
                // object can no longer be queried once it is deleted; a failure at this stage
                // returns false with the constraint still intact.
                try
                {
                    capturedOffset = ConstraintValueOrExpression(offset, log);
                    originalType = constraint.Type;
                    spec = CaptureConstraintSpec(constraint, capturedOffset);
                    // Reads the current other-side entity from its slot so the original constraint
                    // can be re-added if the replacement fails.
                    originalOtherEntity = TryGetConstraintEntity(constraint, sideTwo: !oneIsOther, log);
                }
                catch (Exception setspecEx)
                {
                    log?.Invoke($"SetOtherSideEntity: failed to read constraint '{originalName}' before delete: {setspecEx.Message}");
                    return false;
                }

                // The constraint is deleted before the new one is added. If adding later fails,
                // the original is recreated from its captured entities and this method returns false.
                try
                {
                    // If deletion throws, nothing has been changed and the method reports false.
                    constraint.Delete();
                    log?.Invoke("SetOtherSideEntity: deleted original constraint.");
                }
                catch (Exception deleteEx)
                {
                    log?.Invoke($"SetOtherSideEntity: failed to delete constraint '{originalName}': {deleteEx.Message}");
                    return false;
                }

                try
                {
                    // AddConstraintFromSpec catches its own exceptions and returns null, so a
                    // rejected entity combination reaches the null branch and triggers the
                    // restore.
                    Inventor.AssemblyConstraint? newConstraint = AddConstraintFromSpec(
                        assemblyDocument,
                        spec,
                        entityOne,
                        entityTwo,
                        originalType,
                        log);
                    if (newConstraint is null)
                    {
                        log?.Invoke($"SetOtherSideEntity: recreation returned null for '{originalName}'.");
                        // Entities are passed back in their original slots: with oneIsOther the
                        // original other entity is slot one and the copied-side entity slot two,
                        // and the reverse otherwise.
                        RestoreOriginalConstraint(
                            row,
                            assemblyDocument,
                            spec,
                            oneIsOther ? originalOtherEntity : copiedSideEntity,
                            oneIsOther ? copiedSideEntity : originalOtherEntity,
                            originalType,
                            originalName,
                            log);
                        return false;
                    }

                    // Put the old name back on the recreated constraint.
                    try
                    {
                        // Re-adding creates a constraint with a new Inventor-assigned name, so the
                        // original name is put back; a rename failure is only logged and the
                        // retarget still counts as success.
                        newConstraint.Name = originalName;
                    }
                    catch (Exception renameEx)
                    {
                        log?.Invoke($"SetOtherSideEntity: could not restore name '{originalName}': {renameEx.Message}");
                    }

                    log?.Invoke($"SetOtherSideEntity: recreated constraint '{originalName}' -> {newConstraint.Name}.");

                    row.Constraint = newConstraint;
                    // The offset parameter is refreshed from the recreated constraint; when none
                    // can be read, the row keeps its previous parameter.
                    Inventor.Parameter? recreatedOffset = GetConstraintOffsetParameter(newConstraint);
                    if (recreatedOffset is not null)
                        row.OffsetParameter = recreatedOffset;
                    // The reference key is recaptured because the stored key identified the
                    // deleted constraint, and BindRowReference relies on this key to find the
                    // row's constraint later.
                    row.ReferenceKey = CaptureReferenceKey(assemblyDocument, newConstraint, log);

                    log?.Invoke($"SetOtherSideEntity: row now references recreated constraint '{originalName}' (offset={TypeName(recreatedOffset)}).");
                    return true;
                }
                catch (Exception recreateEx)
                {
                    log?.Invoke($"SetOtherSideEntity: failed to re-add constraint '{originalName}': {recreateEx.Message}");
                    return false;
                }
            }

            if (row.Joint != null)
            {
                log?.Invoke("SetOtherSideEntity: joint retargeting is not yet supported (origin rebuild pending).");
                return false;
            }

            return false;
        }

        /// <summary>
        /// Re-adds the original constraint from the captured spec and original entities, then
        /// renames it and rebinds the row exactly as the success path does. If either entity is
        /// missing or the re-add returns null, it only logs and the row keeps its previous values.
        /// </summary>
        private static void RestoreOriginalConstraint(
            CopyWithMatesRow row,
            Inventor.AssemblyDocument assemblyDocument,
            ConstraintReaddSpec spec,
            object? entityOne,
            object? entityTwo,
            Inventor.ObjectTypeEnum constraintType,
            string originalName,
            Action<string>? log)
        {
            if (entityOne is null || entityTwo is null)
            {
                log?.Invoke($"SetOtherSideEntity: could not restore original constraint '{originalName}'.");
                return;
            }
            Inventor.AssemblyConstraint? restored = AddConstraintFromSpec(
                assemblyDocument, spec, entityOne, entityTwo, constraintType, log);
            if (restored is null)
            {
                log?.Invoke($"SetOtherSideEntity: could not restore original constraint '{originalName}'.");
                return;
            }
            try
            {
                restored.Name = originalName;
            }
            catch (Exception renameEx)
            {
                log?.Invoke($"SetOtherSideEntity: could not restore name '{originalName}': {renameEx.Message}");
            }
            row.Constraint = restored;
            Inventor.Parameter? restoredOffset = GetConstraintOffsetParameter(restored);
            if (restoredOffset is not null)
                row.OffsetParameter = restoredOffset;
            row.ReferenceKey = CaptureReferenceKey(assemblyDocument, restored, log);
            log?.Invoke($"SetOtherSideEntity: restored original constraint '{originalName}'.");
        }

        // Captures the state needed to reconstruct a constraint after Delete().
        // Mate/Angle carry solution types, Tangent/Insert carry their flag-style fields.
        private sealed class ConstraintReaddSpec
        {
            public ConstraintReaddSpec(object offset)
            {
                Offset = offset;
            }

            public object Offset { get; }
            /// <summary>
            /// Held as int so it can carry either the mate or the angle solution enum;
            /// AddConstraintFromSpec casts it back to the enum matching the constraint type.
            /// </summary>
            public int SolutionType { get; set; } = default;
            public Inventor.InferredTypeEnum EntityOneInferredType { get; set; } = default;
            public Inventor.InferredTypeEnum EntityTwoInferredType { get; set; } = default;
            public object? ReferenceVectorEntity { get; set; }
            public bool AxesOpposed { get; set; }
            public bool LockRotation { get; set; }
            public bool InsideTangency { get; set; }
        }

        private static ConstraintReaddSpec CaptureConstraintSpec(Inventor.AssemblyConstraint constraint, object offset)
        {
            ConstraintReaddSpec spec = new(offset);
            // Dispatches on the runtime constraint class. Mate and angle store their solution
            // type, angle also its reference vector entity, insert its axis and rotation flags,
            // tangent its inside-tangency flag; any other class, flush included, gets the offset
            // alone.
            switch (constraint)
            {
                case Inventor.MateConstraint mate:
                    spec.SolutionType = (int)mate.SolutionType;
                    spec.EntityOneInferredType = mate.EntityOneInferredType;
                    spec.EntityTwoInferredType = mate.EntityTwoInferredType;
                    break;
                case Inventor.AngleConstraint angle:
                    spec.SolutionType = (int)angle.SolutionType;
                    spec.ReferenceVectorEntity = angle.ReferenceVectorEntity;
                    break;
                case Inventor.InsertConstraint insert:
                    spec.AxesOpposed = insert.AxesOpposed;
                    spec.LockRotation = insert.LockRotation;
                    break;
                case Inventor.TangentConstraint tangent:
                    spec.InsideTangency = tangent.InsideTangency;
                    break;
                // Flush captures only the offset (carried in spec.Offset); no other state to preserve.
            }
            return spec;
        }

        /// <summary>
        /// Returns the parameter that carries each constraint's value: Offset for mate, flush and
        /// tangent, Angle for angle, Distance for insert. Other constraint types, or any exception
        /// while reading, give null.
        /// </summary>
        private static Inventor.Parameter? GetConstraintOffsetParameter(Inventor.AssemblyConstraint constraint)
        {
            try
            {
                return constraint switch
                {
                    Inventor.MateConstraint mate => mate.Offset,
                    Inventor.FlushConstraint flush => flush.Offset,
                    Inventor.AngleConstraint angle => angle.Angle,
                    Inventor.InsertConstraint insert => insert.Distance,
                    Inventor.TangentConstraint tangent => tangent.Offset,
                    _ => null
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Re-creates a constraint of the given ObjectTypeEnum from the captured spec and the two
        /// entities, always in slot order one then two.
        /// </summary>
        private static Inventor.AssemblyConstraint? AddConstraintFromSpec(
            Inventor.AssemblyDocument assemblyDocument,
            ConstraintReaddSpec spec,
            object entityOne,
            object entityTwo,
            Inventor.ObjectTypeEnum constraintType,
            Action<string>? log)
        {
            Inventor.AssemblyComponentDefinition compDef = assemblyDocument.ComponentDefinition;
            try
            {
                object offsetArg = spec.Offset;
                // Selection is by the type enum captured before deletion, not by the spec
                // contents; unlisted types return null. Type.Missing fills the optional COM
                // arguments, and an absent angle reference vector is also sent as Type.Missing.
                return constraintType switch
                {
                    Inventor.ObjectTypeEnum.kMateConstraintObject =>
                        (Inventor.AssemblyConstraint)compDef.Constraints.AddMateConstraint2(
                            entityOne,
                            entityTwo,
                            offsetArg,
                            spec.EntityOneInferredType,
                            spec.EntityTwoInferredType,
                            (Inventor.MateConstraintSolutionTypeEnum)spec.SolutionType,
                            Type.Missing,
                            Type.Missing),
                    Inventor.ObjectTypeEnum.kFlushConstraintObject =>
                        (Inventor.AssemblyConstraint)compDef.Constraints.AddFlushConstraint(
                            entityOne,
                            entityTwo,
                            offsetArg,
                            Type.Missing,
                            Type.Missing),
                    Inventor.ObjectTypeEnum.kAngleConstraintObject =>
                        (Inventor.AssemblyConstraint)compDef.Constraints.AddAngleConstraint(
                            entityOne,
                            entityTwo,
                            offsetArg,
                            (Inventor.AngleConstraintSolutionTypeEnum)spec.SolutionType,
                            spec.ReferenceVectorEntity ?? Type.Missing,
                            Type.Missing,
                            Type.Missing),
                    Inventor.ObjectTypeEnum.kTangentConstraintObject =>
                        (Inventor.AssemblyConstraint)compDef.Constraints.AddTangentConstraint(
                            entityOne,
                            entityTwo,
                            spec.InsideTangency,
                            offsetArg,
                            Type.Missing,
                            Type.Missing),
                    Inventor.ObjectTypeEnum.kInsertConstraintObject =>
                        (Inventor.AssemblyConstraint)compDef.Constraints.AddInsertConstraint2(
                            entityOne,
                            entityTwo,
                            spec.AxesOpposed,
                            offsetArg,
                            spec.LockRotation,
                            Type.Missing,
                            Type.Missing),
                    _ => null
                };
            }
            catch (Exception ex)
            {
                // The full exception text is logged here, and the null return lets callers choose
                // their own recovery.
                log?.Invoke($"AddConstraintFromSpec failed for type '{constraintType}': {ex}");
                return null;
            }
        }

        // Resolves a row's persisted reference key against the current document.
        //
        // Falls back to a name-based constraint lookup only when the row has no key, in
        // which case the binding is best-effort.
        internal static object? BindRowReference(
            Inventor.AssemblyDocument assemblyDocument,
            CopyWithMatesRow row,
            Action<string>? log)
        {
            // A null or empty key falls back to matching the row's DisplayName, so a renamed
            // constraint or joint may not be found this way.
            if (row.ReferenceKey is not { Length: > 0 })
            return FindConstraintOrJointByName(assemblyDocument, row.DisplayName, log);
            Inventor.ReferenceKeyManager keyManager = assemblyDocument.ReferenceKeyManager;
            try
            {
                // The key is copied into a local because BindKeyToObject takes it by ref; the
                // row's own ReferenceKey field is not passed, and the returned parentContext is
                // not used.
                byte[] keyCopy = row.ReferenceKey;
                object parentContext = Type.Missing;
                return keyManager.BindKeyToObject(ref keyCopy, 0, out parentContext);
            }
            catch (Exception ex)
            {
                log?.Invoke($"CopyWithMatesService: reference key no longer binds for '{row.DisplayName}': {ex.Message}");
                return null;
            }
        }

        // Rebinds a row to its live constraint/joint by reference key. On success refreshes
        // the row's Constraint or Joint reference and IsChecked snapshot and returns the
        // bound object. On failure leaves the row untouched and returns null.
        internal static object? ReconcileRow(
            Inventor.AssemblyDocument assemblyDocument,
            CopyWithMatesRow row,
            Action<string>? log)
        {
            object? resolved = BindRowReference(assemblyDocument, row, log);
            if (resolved is null)
            return null;
            try
            {
                // A resolved object that is neither a constraint nor a joint is still returned but
                // leaves the row unchanged.
                if (resolved is Inventor.AssemblyConstraint constraint)
                {
                    row.Constraint = constraint;
                    // IsChecked mirrors the live suppression state, and DisplayName keeps its old
                    // value when the live name is null.
                    row.DisplayName = constraint.Name ?? row.DisplayName;
                    row.IsChecked = !constraint.Suppressed;
                    // For constraints the offset parameter is re-read and may become null; joints
                    // carry no offset parameter, so that field is not touched for them.
                    row.OffsetParameter = GetConstraintOffsetParameter(constraint);
                }
                else if (resolved is Inventor.AssemblyJoint joint)
                {
                    row.Joint = joint;
                    row.DisplayName = joint.Name ?? row.DisplayName;
                    row.IsChecked = !joint.Suppressed;
                }
            }
            catch (Exception ex)
            {
                // A failure partway through is only logged, so the row may be partly refreshed
                // while the bound object is still returned.
                log?.Invoke($"CopyWithMatesService: reconcile failed for '{row.DisplayName}': {ex.Message}");
            }
            return resolved;
        }

        // Bulk form: walks the input rows, keeps the ones that still bind, returns them.
        internal static IReadOnlyList<CopyWithMatesRow> ReconcileRows(
            Inventor.AssemblyDocument assemblyDocument,
            IEnumerable<CopyWithMatesRow> rows,
            Action<string>? log)
        {
            // Input order is preserved; rows that fail to bind are left out of the result but are
            // not modified.
            List<CopyWithMatesRow> kept = new List<CopyWithMatesRow>();
            foreach (CopyWithMatesRow row in rows)
            {
                if (ReconcileRow(assemblyDocument, row, log) != null)
                kept.Add(row);
            }
            return kept;
        }

        // Inspects the assembly document for constraints and joints with a side that
        // resolves to the given occurrence, and whose reference key and name are not
        // already present in existingRows. Newly-found constraints/joints are returned as
        // fresh CopyWithMatesRow instances.
        internal static IReadOnlyList<CopyWithMatesRow> FindNewRowsForOccurrence(
            Inventor.AssemblyDocument assemblyDocument,
            Inventor.ComponentOccurrence occurrence,
            IEnumerable<CopyWithMatesRow> existingRows,
            Action<string>? log)
        {
            // Keys are compared as hex strings because byte arrays in a HashSet compare by
            // reference, which would never match a freshly fetched key; for example the bytes
            // 0x01, 0xAB become "01AB".
            HashSet<string> existingKeyHex = new HashSet<string>();
            HashSet<string> existingNames = new HashSet<string>();
            foreach (CopyWithMatesRow row in existingRows)
            {
                if (row.ReferenceKey is not null)
                existingKeyHex.Add(Convert.ToHexString(row.ReferenceKey));
                // Empty display names are never recorded, so an unnamed constraint or joint cannot
                // be excluded by the name check.
                if (!string.IsNullOrEmpty(row.DisplayName))
                existingNames.Add(row.DisplayName);
            }

            List<CopyWithMatesRow> result = new List<CopyWithMatesRow>();

            foreach (Inventor.AssemblyConstraint constraint in assemblyDocument.ComponentDefinition.Constraints)
            {
                Inventor.ComponentOccurrence? oneOcc = GetConstraintSideOccurrence(constraint, sideTwo: false, log);
                Inventor.ComponentOccurrence? twoOcc = GetConstraintSideOccurrence(constraint, sideTwo: true, log);
                // A constraint qualifies when either of its sides resolves to the given
                // occurrence.
                if (!SameOccurrence(oneOcc, occurrence) && !SameOccurrence(twoOcc, occurrence))
                continue;
                byte[] constraintKey = System.Array.Empty<byte>();
                try
                {
                    // A constraint whose reference key cannot be read is skipped rather than
                    // producing a row that could never be rebound.
                    constraint.GetReferenceKey(ref constraintKey, 0);
                }
                catch
                {
                    continue;
                }
                // An empty key skips only the key check, so constraints still pass through to the
                // name check and can become rows with an empty key.
                string keyHex = constraintKey.Length > 0 ? Convert.ToHexString(constraintKey) : string.Empty;
                if (keyHex.Length > 0 && existingKeyHex.Contains(keyHex))
                continue;
                string name = constraint.Name ?? string.Empty;
                // A matching name excludes the constraint even when its key differs, so both key
                // and name have to be new.
                if (existingNames.Contains(name))
                continue;

                CopyWithMatesRowKind kind = ClassifyConstraintKind(constraint);
                Inventor.Parameter? offsetParam = GetConstraintOffsetParameter(constraint);
                // Angle constraints get angular display units for their offset; every other kind
                // uses length units.
                Inventor.UnitsTypeEnum offsetUnits = IsAngleConstraint(constraint)
                    ? Inventor.UnitsTypeEnum.kDefaultDisplayAngularUnits
                    : Inventor.UnitsTypeEnum.kDefaultDisplayLengthUnits;
                CopyWithMatesRow row = new CopyWithMatesRow(name, kind, constraint, null, offsetParam, offsetUnits)
                {
                    ReferenceKey = constraintKey,
                    IsChecked = !constraint.Suppressed
                };
                result.Add(row);
            }

            foreach (Inventor.AssemblyJoint joint in assemblyDocument.ComponentDefinition.Joints)
            {
                Inventor.ComponentOccurrence? oneOcc = GetJointSideOccurrence(joint, originTwo: false, log);
                Inventor.ComponentOccurrence? twoOcc = GetJointSideOccurrence(joint, originTwo: true, log);
                if (!SameOccurrence(oneOcc, occurrence) && !SameOccurrence(twoOcc, occurrence))
                continue;
                byte[] jointKey = System.Array.Empty<byte>();
                try
                {
                    joint.GetReferenceKey(ref jointKey, 0);
                }
                catch
                {
                    continue;
                }
                // Unlike constraints, a joint with an empty key is skipped outright, and the name
                // check applies only when the joint has a non-empty name.
                if (jointKey.Length == 0 || existingKeyHex.Contains(Convert.ToHexString(jointKey)))
                continue;
                if (!string.IsNullOrEmpty(joint.Name) && existingNames.Contains(joint.Name))
                continue;

                // Joint rows carry no constraint and no offset parameter and default to length
                // units.
                CopyWithMatesRow row = new CopyWithMatesRow(
                    joint.Name ?? string.Empty,
                    CopyWithMatesRowKind.Joint,
                    null,
                    joint,
                    null,
                    Inventor.UnitsTypeEnum.kDefaultDisplayLengthUnits)
                {
                    ReferenceKey = jointKey,
                    IsChecked = !joint.Suppressed
                };
                result.Add(row);
            }

            return result;
        }
    }
}
