/*
 * Copies a first-level component occurrence of an assembly and rebuilds, on the copy, the assembly
 * constraints and joints that link the source to other components. CopyWithMates runs
 * TryCopyWithOptions once as is, then again with the application's DeferUpdate option on, and
 * finally falls back to CopyComponentOnly, which inserts the occurrence with no mates. Each full
 * pass inserts the copy at the source's transform, calls RecreateConstraints and then
 * RecreateJoints, which append to one shared list of result rows, and then updates the document
 * and selects the copy. With no transaction passed in, every pass starts its own and ends or
 * aborts it; with a caller's transaction, a failed pass throws back to the caller instead of
 * leading to a retry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Inventor;
using Application = Inventor.Application;

namespace ToolsModule;

internal static partial class CopyWithMatesService
{
    /// <summary>
    /// Returns the result of the first path that yields one: the normal pass, the deferred-update
    /// pass, then the constraint-free copy. An exception from CopyComponentOnly, or from a pass
    /// running in the caller's transaction, leaves this method unhandled.
    /// </summary>
    internal static CopyWithMatesResult CopyWithMates(
        AssemblyDocument assemblyDocument,
        ComponentOccurrence sourceOccurrence,
        CopyWithMatesOptions options,
        Action<string>? log = null,
        Transaction? transaction = null)
    {
        // All three arguments are required; log and transaction may be null, and a null log turns
        // every diagnostic call below into a no-op.
        ArgumentNullException.ThrowIfNull(assemblyDocument);
        ArgumentNullException.ThrowIfNull(sourceOccurrence);
        ArgumentNullException.ThrowIfNull(options);

        // Copy with mates is only allowed on first-level components of the
        // active assembly.
        if (!IsFirstLevelOccurrence(assemblyDocument, sourceOccurrence))
        {
            throw new InvalidOperationException(
                "Only first-level assembly components can be copied.");
        }

        // The first pass leaves DeferUpdate as the user has it, because useDeferredUpdate is
        // false.
        CopyWithMatesResult? result = TryCopyWithOptions(
            assemblyDocument, sourceOccurrence, options, useDeferredUpdate: false, log, transaction);

        // Null means the first pass failed and its own transaction was aborted, so a retry starts
        // from an unchanged model. A pass in the caller's transaction throws instead.
        if (result == null)
        {
            log?.Invoke("CopyWithMates: fast path incomplete; retrying under DeferUpdate.");
            // The second pass sets DeferUpdate to true for its duration, and TryCopyWithOptions
            // restores the user's value in its finally block.
            result = TryCopyWithOptions(
                assemblyDocument, sourceOccurrence, options, useDeferredUpdate: true, log, transaction);
        }

        // Last-resort fallback: both copy passes failed. Insert a
        // constraint-free copy so the user still gets the component.
        if (result == null)
        {
            log?.Invoke("CopyWithMates: could not recreate source constraints; inserting a constraint-free copy.");
            // CopyComponentOnly reports zero constraints and zero joints, so its result always
            // receives the note below.
            result = CopyComponentOnly(assemblyDocument, sourceOccurrence, log, transaction);
        }

        // Any result with no recreated constraints or joints gets the note, including a full pass
        // whose constraints were all skipped, for example when every constraint touching the
        // source is self-referencing or of an unsupported type.
        if (result != null && result.ConstraintsRecreated == 0 && result.JointsRecreated == 0)
        {
            log?.Invoke("CopyWithMates: no mates could be recreated for this component.");
            // The record "with" expression builds a new result that differs only in Note; the
            // counts and rows carry over unchanged.
            result = result with
            {
                Note = "No mates could be recreated (constraints span multiple components or the model is complex). The component was copied — constrain it manually."
            };
        }

        return result;
    }

    /// <summary>
    /// Inserts one more occurrence of the source's definition at the source's position and
    /// recreates nothing; it is the last fallback of CopyWithMates.
    /// </summary>
    private static CopyWithMatesResult CopyComponentOnly(
        AssemblyDocument assemblyDocument,
        ComponentOccurrence sourceOccurrence,
        Action<string>? log,
        Transaction? transaction = null)
    {
        Application app = assemblyDocument.Parent;
        // When the caller passes a transaction, this method neither ends nor aborts it; only a
        // transaction it starts itself is closed here.
        bool ownedTransaction = transaction == null;
        Transaction activeTransaction = ownedTransaction
            ? app.TransactionManager.StartTransaction(
                assemblyDocument, "Copy with mates (component only)")
            : transaction;

        try
        {
            ComponentDefinition sourceDefinition = sourceOccurrence.Definition;
            // A copy of the source transform is handed to the insert call, so the new occurrence
            // begins exactly where the source sits.
            Matrix insertTransform = sourceOccurrence.Transformation.Copy();

            ComponentOccurrence copy =
                assemblyDocument.ComponentDefinition.Occurrences
                    .AddByComponentDefinition(sourceDefinition, insertTransform);
            // Called right after insertion with both occurrences, the same order the full pass in
            // TryCopyWithOptions uses.
            AlignCopyModelState(sourceOccurrence, copy, log);

            // Park the caller's selection on the new occurrence.
            ReplaceWithSelectedService.SelectOccurrence(assemblyDocument, copy);

            if (ownedTransaction)
            {
                // The selection is set before End, so it happens inside the same transaction.
                activeTransaction.End();
            }

            log?.Invoke("CopyWithMates: inserted constraint-free copy (no mates could be recreated).");

            // Empty rows and zero counts mark this as the constraint-free result that
            // CopyWithMates then annotates.
            return new CopyWithMatesResult(
                NewOccurrence: copy,
                ConstraintsRecreated: 0,
                ConstraintsSkipped: 0,
                JointsRecreated: 0,
                JointsSkipped: 0,
                Rows: Array.Empty<CopyWithMatesRow>(),
                Note: null);
        }
        catch
        {
            // The abort is wrapped in its own try so that a failing abort cannot hide the original
            // exception, which the bare throw below rethrows.
            if (ownedTransaction)
            {
                try
                {
                    activeTransaction.Abort();
                }
                catch
                {
                }
            }

            throw;
        }
    }

    /// <summary>
    /// Runs one full copy attempt and returns its result. On failure it returns null if it owned
    /// the transaction, which tells CopyWithMates to try the next path, and rethrows if the
    /// transaction belongs to the caller.
    /// </summary>
    private static CopyWithMatesResult? TryCopyWithOptions(
        AssemblyDocument assemblyDocument,
        ComponentOccurrence sourceOccurrence,
        CopyWithMatesOptions options,
        bool useDeferredUpdate,
        Action<string>? log,
        Transaction? transaction = null)
    {
        // Shared by RecreateConstraints and RecreateJoints; rows appear in the order the items
        // were recreated, constraints first.
        List<CopyWithMatesRow> rows = new List<CopyWithMatesRow>();
        Application app = assemblyDocument.Parent;
        // Read before any change so the finally block can restore the user's setting whatever
        // happens in between.
        bool deferWasEnabled = app.AssemblyOptions.DeferUpdate;
        bool ownedTransaction = transaction == null;
        // Set only after End, so the catch block never aborts a transaction that was already
        // ended.
        bool operationCommitted = false;

        try
        {
            log?.Invoke($"CopyWithMates: attempt(useDeferredUpdate={useDeferredUpdate}).");
            Stopwatch sw = Stopwatch.StartNew();

            // Only the deferred pass touches DeferUpdate; the normal pass leaves it as the user
            // set it.
            if (useDeferredUpdate)
            {
                app.AssemblyOptions.DeferUpdate = true;
            }

            if (ownedTransaction)
            {
                // The transaction opens after DeferUpdate is set, so all of the pass's edits, from
                // inserting the copy to Update, fall inside it.
                transaction = app.TransactionManager.StartTransaction(
                    assemblyDocument, "Copy with mates");
                log?.Invoke($"CopyWithMates: transaction started in {sw.ElapsedMilliseconds} ms");
            }

            // Each step restarts the stopwatch, so every logged time covers only that step.
            sw.Restart();
            ComponentDefinition sourceDefinition = sourceOccurrence.Definition;
            log?.Invoke($"CopyWithMates: source definition read in {sw.ElapsedMilliseconds} ms");

            sw.Restart();
            // The source transform is read once and copied on insert, so the new occurrence starts
            // at the same world position as the source.
            Matrix sourceTransform = sourceOccurrence.Transformation;
            log?.Invoke($"CopyWithMates: source transform read in {sw.ElapsedMilliseconds} ms");

            sw.Restart();
            // Insert a copy at the source world position.
            ComponentOccurrence copy =
                assemblyDocument.ComponentDefinition.Occurrences
                    .AddByComponentDefinition(sourceDefinition, sourceTransform.Copy());
            AlignCopyModelState(sourceOccurrence, copy, log);
            log?.Invoke($"CopyWithMates: occurrence added (exact transform) in {sw.ElapsedMilliseconds} ms; defer={app.AssemblyOptions.DeferUpdate}");

            // Recreate constraints first, then joints.
            sw.Restart();
            (int cr, int cs, int cf) = RecreateConstraints(assemblyDocument, sourceOccurrence, copy, rows, log);
            log?.Invoke($"CopyWithMates: recreated {cr} constraints (skipped {cs}, failed {cf}) in {sw.ElapsedMilliseconds} ms");

            sw.Restart();
            (int jr, int js, int jf) = RecreateJoints(assemblyDocument, sourceOccurrence, copy, rows, log);
            log?.Invoke($"CopyWithMates: recreated {jr} joints (skipped {js}, failed {jf}) in {sw.ElapsedMilliseconds} ms");

            sw.Restart();
            // Switches DeferUpdate off before Update only when this pass turned it on. Example:
            // the user had it off, so 144 set it to true and this line sets it back to false, and
            // the finally block then sees the original value and changes nothing. If the user
            // already had it on, it stays on.
            if (useDeferredUpdate && !deferWasEnabled)
            {
                app.AssemblyOptions.DeferUpdate = false;
                log?.Invoke($"CopyWithMates: final defer-disable-ms={sw.ElapsedMilliseconds}; defer={app.AssemblyOptions.DeferUpdate}");
                sw.Restart();
            }

            // AssemblyDocument.Update() rebuilds the model (we're inside a
            // transaction). Saving is left to the user.
            assemblyDocument.Update();
            log?.Invoke($"CopyWithMates: final update-ms={sw.ElapsedMilliseconds}");

            // Park the caller's selection on the new copy.
            ReplaceWithSelectedService.SelectOccurrence(assemblyDocument, copy);

            if (ownedTransaction)
            {
                // The null-forgiving operator holds because ownedTransaction means the transaction
                // was started at 149.
                transaction!.End();
            }

            operationCommitted = true;

            return new CopyWithMatesResult(
                NewOccurrence: copy,
                ConstraintsRecreated: cr,
                ConstraintsSkipped: cs,
                JointsRecreated: jr,
                JointsSkipped: js,
                Rows: rows,
                Note: null);
        }
        catch
        {
            // With an owned transaction, the abort undoes the inserted copy and every constraint
            // and joint added so far, which lets the next pass start from the unchanged model.
            if (!operationCommitted && ownedTransaction && transaction is not null)
            {
                try
                {
                    transaction.Abort();
                }
                catch
                {
                    // Preserve original failure semantics.
                }
            }

            // A caller's transaction still holds this pass's copy and constraints, so the failure
            // goes to the caller to abort it; a retry would add a second copy beside the first.
            if (!ownedTransaction)
            {
                throw;
            }

            // Returning null instead of rethrowing is the signal CopyWithMates uses to try the
            // deferred-update pass and then the constraint-free copy, so every failure of a pass
            // with its own transaction has to land on this line.
            return null;
        }
        finally
        {
            // Restores the user's DeferUpdate if the deferred pass left it changed, for example
            // when an exception came after 144 but before 182. The normal pass never changes it,
            // so the check is skipped for it.
            if (useDeferredUpdate && app.AssemblyOptions.DeferUpdate != deferWasEnabled)
            {
                app.AssemblyOptions.DeferUpdate = deferWasEnabled;
            }
        }
    }

    /// <summary>
    /// Source transform translated by offsetCentimeters along world +X so the
    /// inserted copy occupies its own space without overlapping the source.
    /// </summary>
    private static Matrix BuildInsertPosition(
        TransientGeometry transientGeometry,
        Matrix sourceTransform,
        double offsetCentimeters)
    {
        // The source matrix is copied, so shifting the translation below does not move the source
        // occurrence.
        Matrix transform = sourceTransform.Copy();

        // Only a positive offset shifts the copy; zero or a negative value returns the unshifted
        // copy. Example: translation (10, 2, 0) with offset 5 becomes (15, 2, 0), and Y and Z are
        // kept.
        if (offsetCentimeters > 0)
        {
            Vector translation = transform.Translation;
            transform.SetTranslation(
                transientGeometry.CreateVector(
                    translation.X + offsetCentimeters,
                    translation.Y,
                    translation.Z),
                false);
        }

        return transform;
    }

    /// <summary>
    /// Returns the parameter's source expression when present (e.g.
    /// "d139 + 2 mm"), otherwise the numerically evaluated value. Avoids
    /// substituting formulas with their resolved numbers when recreating
    /// constraints with Expression-driven offsets.
    /// </summary>
    private static object ConstraintValueOrExpression(Parameter? parameter, Action<string>? log = null)
    {
        // A missing parameter becomes a numeric zero, so the recreated constraint gets no offset.
        if (parameter == null)
        {
            return 0d;
        }

        // Reading Expression can throw; the catch then falls back to the evaluated number, losing
        // the formula but still giving a usable value.
        try
        {
            return ExpressionOrValue(parameter.Expression, parameter.Value);
        }
        catch (Exception ex)
        {
            log?.Invoke($"CopyWithMates: could not read offset expression; using evaluated value ({ex.Message}).");
            return parameter.Value;
        }
    }

    /// <summary>
    /// Returns either a string or a boxed double, and the Inventor add methods below take either as
    /// their offset or angle argument. A blank or whitespace-only expression counts as absent.
    /// Example: expression null with value 1.5 returns 1.5, and "  " with 0.2 returns 0.2.
    /// </summary>
    internal static object ExpressionOrValue(string? expression, double value)
    {
        if (!string.IsNullOrWhiteSpace(expression))
        {
            return expression!;
        }

        return value;
    }

    /// <summary>
    /// Recreates on the copy each assembly constraint that links the source to exactly one other
    /// occurrence, appends one row per recreated constraint, and returns counts. Failures are
    /// caught per constraint, so one bad constraint never stops the rest.
    /// </summary>
    private static (int Recreated, int Skipped, int Failed) RecreateConstraints(
        AssemblyDocument assemblyDocument,
        ComponentOccurrence source,
        ComponentOccurrence copy,
        List<CopyWithMatesRow> rows,
        Action<string>? log)
    {
        // The constraints are copied into a fixed list before any are added, so constraints
        // created in this method are not visited by the loops below.
        List<AssemblyConstraint> originals = new List<AssemblyConstraint>();
        foreach (AssemblyConstraint constraint in assemblyDocument.ComponentDefinition.Constraints)
        {
            originals.Add(constraint);
        }

        int recreated = 0;
        int skipped = 0;
        int failed = 0;

        // One set for the whole run, handed to SetCopiedName for every recreated constraint.
        HashSet<string> reservedNames = GetConstraintNameSet(assemblyDocument);

        // Detect a grounded main reference so we can suppress new constraints on
        // the copy that tie it to any other component.
        ComponentOccurrence? groundReference = null;
        // The reference is the partner occurrence of the first constraint, in collection order,
        // that has the source on exactly one side and a non-null partner; if none qualifies it
        // stays null and nothing is suppressed.
        foreach (AssemblyConstraint rc in originals)
        {
            ComponentOccurrence? rc1 = GetConstraintSideOccurrence(rc, sideTwo: false, log: log);
            ComponentOccurrence? rc2 = GetConstraintSideOccurrence(rc, sideTwo: true, log: log);
            bool rSrc1 = SameOccurrence(rc1, source);
            bool rSrc2 = SameOccurrence(rc2, source);
            // Unequal flags mean exactly one side is the source; constraints on neither side or on
            // both sides cannot set the reference.
            if (rSrc1 != rSrc2)
            {
                ComponentOccurrence? other = rSrc1 ? rc2 : rc1;
                if (other != null)
                {
                    groundReference = other;
                    break;
                }
            }
        }

        foreach (AssemblyConstraint constraint in originals)
        {
            // Records the step reached, so the catch block can report whether a failure happened
            // while resolving entities, while adding, or after the add.
            string phase = "resolve-entities";
            AssemblyConstraint? added = null;
            Parameter? addedParam = null;
            Inventor.UnitsTypeEnum addedParamUnits = Inventor.UnitsTypeEnum.kDefaultDisplayLengthUnits;
            CopyWithMatesRowKind recordedKind = CopyWithMatesRowKind.Other;
            try
            {
                ComponentOccurrence? side1 = GetConstraintSideOccurrence(constraint, sideTwo: false, log: log);
                ComponentOccurrence? side2 = GetConstraintSideOccurrence(constraint, sideTwo: true, log: log);
                bool oneIsSource = SameOccurrence(side1, source);
                bool twoIsSource = SameOccurrence(side2, source);

                // Constraints between other components are counted as skipped, not failed.
                if (!oneIsSource && !twoIsSource)
                {
                    skipped++;
                    if (log != null)
                    {
                        log($"Skipping constraint '{constraint.Name}' ({constraint.Type}): occurrenceOne='{SafeName(side1)}', occurrenceTwo='{SafeName(side2)}' — neither references source '{SafeName(source)}'.");
                    }
                    continue;
                }

                // A constraint between two geometries of the source itself is not recreated on the
                // copy.
                if (oneIsSource && twoIsSource)
                {
                    skipped++;
                    if (log != null)
                    {
                        log($"Skipping self-referencing constraint '{constraint.Name}'.");
                    }
                    continue;
                }

                // Only constraints to the grounded main reference stay active on
                // the copy; the rest are suppressed after they are added.
                ComponentOccurrence? partner = oneIsSource ? side2 : side1;
                // A constraint stays active when no reference was found, when its partner side
                // could not be read, or when the partner is the reference. Example: the source is
                // constrained first to A and then to B, so the reference is A; the copy's
                // constraint to B is added but suppressed.
                bool keepActive = groundReference == null || partner == null || SameOccurrence(partner, groundReference);
                if (!keepActive && log != null)
                {
                    log($"Suppressing constraint '{constraint.Name}' — copy is grounded to main reference '{SafeName(groundReference)}'; constraint targets '{SafeName(partner)}'.");
                }

                object? entity1Raw = TryGetConstraintEntity(constraint, sideTwo: false, log);
                object? entity2Raw = TryGetConstraintEntity(constraint, sideTwo: true, log);

                // An unreadable entity counts as skipped, not failed, and nothing has been added
                // to the model yet.
                if (entity1Raw is null || entity2Raw is null)
                {
                    if (log != null)
                    {
                        log($"Skipping constraint '{constraint.Name}': could not read one or both entities (origin work feature entity read failed).");
                    }
                    skipped++;
                    continue;
                }

                // Only the source side is mapped onto the copy; the partner side keeps its
                // original entity, so the new constraint links the copy to the same partner.
                object entity1 = oneIsSource
                    ? ResolveEntityForOccurrence(entity1Raw, source, copy, log, constraint.Name)
                    : entity1Raw;
                object entity2 = twoIsSource
                    ? ResolveEntityForOccurrence(entity2Raw, source, copy, log, constraint.Name)
                    : entity2Raw;

                phase = "add-constraint";
                LogConstraintDiagnostic(constraint, source, log);
                // Six constraint types are handled; any other type reaches the default branch and
                // is counted as skipped.
                switch (constraint.Type)
                {
                    case ObjectTypeEnum.kMateConstraintObject:
                        MateConstraint mate = (MateConstraint)constraint;
                        InferredTypeEnum inferOne = mate.EntityOneInferredType;
                        InferredTypeEnum inferTwo = mate.EntityTwoInferredType;
                        MateConstraintSolutionTypeEnum mateFlavor = mate.SolutionType;
                        object mateOffsetValue = ConstraintValueOrExpression(mate.Offset, log);

                        // Both resolved entities must match the original's inferred types for the
                        // inferred path below to be used.
                        bool kindMatches = InferredMatches(entity1, inferOne) && InferredMatches(entity2, inferTwo);

                        // Only go through AddMateConstraint2 when the original
                        // constraint uses an inference or solution type and the
                        // resolved entities match it.
                        bool optionalFlavor =
                            inferOne != InferredTypeEnum.kNoInference ||
                            inferTwo != InferredTypeEnum.kNoInference ||
                            mateFlavor != MateConstraintSolutionTypeEnum.kNoSolutionType;

                        // The inferred add path is used only when the original has an inference or
                        // solution type and both entities match it; otherwise the plain mate below
                        // is used.
                        if (optionalFlavor && kindMatches)
                        {
                            added = assemblyDocument.ComponentDefinition.Constraints.AddMateConstraint2(
                                entity1,
                                entity2,
                                mateOffsetValue,
                                inferOne,
                                inferTwo,
                                mateFlavor,
                                Missing.Value,
                                Missing.Value);
                        }
                        else
                        {
                            // Plain mate. Inventor rejects some picks with
                            // 0x80070057 ("The parameter is incorrect"); retry
                            // with the first and second entity swapped.
                            try
                            {
                                // Only E_INVALIDARG triggers the swapped retry. Any other error,
                                // or a failure of the retry itself, goes to the outer catch with
                                // added still null and counts as failed.
                                added = assemblyDocument.ComponentDefinition.Constraints.AddMateConstraint(
                                    entity1,
                                    entity2,
                                    mateOffsetValue,
                                    InferredTypeEnum.kNoInference,
                                    InferredTypeEnum.kNoInference,
                                    Missing.Value,
                                    Missing.Value);
                            }
                            catch (System.Exception mateEx) when (mateEx.HResult == unchecked((int)0x80070057))
                            {
                                if (log != null)
                                {
                                    log($"CopyWithMates.Mate: plain add E_INVALIDARG on '{constraint.Name}'; trying swapped entities.");
                                }
                                added = assemblyDocument.ComponentDefinition.Constraints.AddMateConstraint(
                                    entity2,
                                    entity1,
                                    mateOffsetValue,
                                    InferredTypeEnum.kNoInference,
                                    InferredTypeEnum.kNoInference,
                                    Missing.Value,
                                    Missing.Value);
                            }
                        }

                        // The kind, offset parameter and units are recorded only when the returned
                        // object is the expected constraint type; otherwise the row keeps kind
                        // Other and no parameter.
                        if (added is MateConstraint mateAdded)
                        {
                            recordedKind = CopyWithMatesRowKind.Mate;
                            addedParam = mateAdded.Offset;
                            addedParamUnits = Inventor.UnitsTypeEnum.kDefaultDisplayLengthUnits;
                        }
                        break;

                    case ObjectTypeEnum.kFlushConstraintObject:
                        FlushConstraint flush = (FlushConstraint)constraint;
                        added = assemblyDocument.ComponentDefinition.Constraints.AddFlushConstraint(
                            entity1,
                            entity2,
                            ConstraintValueOrExpression(flush.Offset, log),
                            Missing.Value,
                            Missing.Value);
                        if (added is FlushConstraint flushAdded)
                        {
                            recordedKind = CopyWithMatesRowKind.Flush;
                            addedParam = flushAdded.Offset;
                            addedParamUnits = Inventor.UnitsTypeEnum.kDefaultDisplayLengthUnits;
                        }
                        break;

                    case ObjectTypeEnum.kAngleConstraintObject:
                        AngleConstraint angle = (AngleConstraint)constraint;
                        // A missing reference vector is passed as Missing.Value, so that optional
                        // argument is omitted rather than passed as null.
                        added = assemblyDocument.ComponentDefinition.Constraints.AddAngleConstraint(
                            entity1,
                            entity2,
                            ConstraintValueOrExpression(angle.Angle, log),
                            angle.SolutionType,
                            angle.ReferenceVectorEntity ?? Missing.Value,
                            Missing.Value,
                            Missing.Value);
                        if (added is AngleConstraint angleAdded)
                        {
                            recordedKind = CopyWithMatesRowKind.Angle;
                            addedParam = angleAdded.Angle;
                            addedParamUnits = Inventor.UnitsTypeEnum.kDefaultDisplayAngleUnits;
                        }
                        break;

                    case ObjectTypeEnum.kInsertConstraintObject:
                        InsertConstraint insert = (InsertConstraint)constraint;
                        // The lock-rotation value is passed on unchanged from the original insert
                        // constraint.
                        object? lockRotation = insert.LockRotation;
                        added = assemblyDocument.ComponentDefinition.Constraints.AddInsertConstraint2(
                            entity1,
                            entity2,
                            insert.AxesOpposed,
                            ConstraintValueOrExpression(insert.Distance, log),
                            lockRotation,
                            Missing.Value,
                            Missing.Value);
                        if (added is InsertConstraint insertAdded)
                        {
                            recordedKind = CopyWithMatesRowKind.Insert;
                            addedParam = insertAdded.Distance;
                            addedParamUnits = Inventor.UnitsTypeEnum.kDefaultDisplayLengthUnits;
                        }
                        break;

                    case ObjectTypeEnum.kTangentConstraintObject:
                        TangentConstraint tangent = (TangentConstraint)constraint;
                        added = assemblyDocument.ComponentDefinition.Constraints.AddTangentConstraint(
                            entity1,
                            entity2,
                            tangent.InsideTangency,
                            ConstraintValueOrExpression(tangent.Offset, log),
                            Missing.Value,
                            Missing.Value);
                        if (added is TangentConstraint tangentAdded)
                        {
                            recordedKind = CopyWithMatesRowKind.Tangent;
                            addedParam = tangentAdded.Offset;
                            addedParamUnits = Inventor.UnitsTypeEnum.kDefaultDisplayLengthUnits;
                        }
                        break;

                    case ObjectTypeEnum.kSymmetryConstraintObject:
                        AssemblySymmetryConstraint symmetry = (AssemblySymmetryConstraint)constraint;
                        // Unlike the two entities, the symmetry plane is resolved by its own
                        // helper with the source and the copy.
                        object symmetryPlane = ResolveSymmetryPlane(symmetry, source, copy, log, constraint.Name);
                        added = assemblyDocument.ComponentDefinition.Constraints.AddSymmetryConstraint(
                            entity1,
                            entity2,
                            symmetryPlane,
                            symmetry.EntityOneInferredType,
                            symmetry.EntityTwoInferredType,
                            symmetry.NormalsOpposed);
                        if (added is AssemblySymmetryConstraint)
                        {
                            recordedKind = CopyWithMatesRowKind.Symmetry;
                            addedParam = null; // Symmetry has no scalar parameter to track.
                        }
                        break;

                    default:
                        if (log != null)
                        {
                            log($"Skipping unsupported constraint '{constraint.Name}' ({constraint.Type}).");
                        }
                        added = null;
                        break;
                }

                // Only the default branch sets added to null, and it counts as skipped here.
                if (added == null)
                {
                    skipped++;
                    continue;
                }

                phase = "post-add";
                // Suppress recreations that tie the copy to anything other than
                // its grounded main reference.
                added.Suppressed = keepActive ? constraint.Suppressed : true;
                CopyConstraintLimits(constraint, added, log);

                // A null original name becomes an empty string before the copied name is built.
                SetCopiedName(added, constraint.Name ?? string.Empty, reservedNames, log);

                CopyWithMatesRow addedRow = new CopyWithMatesRow(
                    displayName: added.Name,
                    kind: recordedKind,
                    constraint: added,
                    joint: null,
                    offsetParameter: addedParam,
                    unitsType: addedParamUnits);
                // The row's check state follows the added constraint's final suppressed state, so
                // suppressed copies start unchecked.
                addedRow.IsChecked = !added.Suppressed;
                addedRow.ReferenceKey = CaptureReferenceKey(assemblyDocument, added, log);
                rows.Add(addedRow);
                recreated++;
            }
            catch (Exception ex)
            {
                // Once Inventor has added the constraint, keep its row even if a
                // later step fails, so the rows stay in step with the model.
                if (added != null)
                {
                    recreated++;
                    rows.Add(new CopyWithMatesRow(
                        displayName: constraint.Name ?? string.Empty,
                        kind: recordedKind,
                        constraint: added,
                        joint: null,
                        offsetParameter: addedParam,
                        unitsType: addedParamUnits)
                    {
                        IsChecked = false,
                        ReferenceKey = CaptureReferenceKey(assemblyDocument, added, log)
                    });
                    if (log != null)
                    {
                        log($"Kept constraint '{constraint.Name}' (created; post-add read failed at '{phase}': 0x{ex.HResult:X8}).");
                    }
                }
                else
                {
                    // No constraint exists for this entry, so failure came while resolving
                    // entities or while adding, and no row is kept.
                    failed++;
                    if (log != null)
                    {
                        log($"Skipped constraint '{constraint.Name}' (add failed at '{phase}'): 0x{ex.HResult:X8} {ex}");
                    }
                }
            }
        }

        return (recreated, skipped, failed);
    }

    /// <summary>
    /// Recreates on the copy each assembly joint that has the source on at least one side, copying
    /// its definition values and its suppressed and locked states, and appends one row per joint.
    /// Each joint is tried on its own, and any exception counts it as failed.
    /// </summary>
    private static (int Recreated, int Skipped, int Failed) RecreateJoints(
        AssemblyDocument assemblyDocument,
        ComponentOccurrence source,
        ComponentOccurrence copy,
        List<CopyWithMatesRow> rows,
        Action<string>? log)
    {
        // The joints are copied into a fixed list first, so joints added by this loop are not
        // visited again.
        List<AssemblyJoint> originals = new List<AssemblyJoint>();
        foreach (AssemblyJoint joint in assemblyDocument.ComponentDefinition.Joints)
        {
            originals.Add(joint);
        }

        int recreated = 0;
        int skipped = 0;
        int failed = 0;

        HashSet<string> reservedNames = GetJointNameSet(assemblyDocument);

        foreach (AssemblyJoint joint in originals)
        {
            try
            {
                AssemblyJointDefinition def = joint.Definition;
                ComponentOccurrence? side1 = GetJointSideOccurrence(joint, originTwo: false, log: log);
                ComponentOccurrence? side2 = GetJointSideOccurrence(joint, originTwo: true, log: log);
                bool oneIsSource = SameOccurrence(side1, source);
                bool twoIsSource = SameOccurrence(side2, source);

                // Only joints touching no side of the source are skipped; a joint with the source
                // on both sides continues, and both of its origins are rebuilt on the copy.
                if (!oneIsSource && !twoIsSource)
                {
                    skipped++;
                    if (log != null)
                    {
                        log($"Skipping joint '{joint.Name}' ({def.JointType}): occurrenceOne='{SafeName(side1)}', occurrenceTwo='{SafeName(side2)}' — neither references source '{SafeName(source)}'.");
                    }
                    continue;
                }

                // A missing origin on either side counts as skipped, before any new definition is
                // created.
                if (def.OriginOne is null || def.OriginTwo is null)
                {
                    skipped++;
                    if (log != null)
                    {
                        log($"Skipping joint '{joint.Name}': missing origin geometry.");
                    }
                    continue;
                }

                // The flag tells RebuildOrigin whether this origin belongs to the source and so
                // must be rebuilt on the copy; otherwise it keeps the partner's geometry.
                GeometryIntent intentOne = RebuildOrigin(assemblyDocument, copy, def.OriginOne, oneIsSource, log);
                GeometryIntent intentTwo = RebuildOrigin(assemblyDocument, copy, def.OriginTwo, twoIsSource, log);

                // The new definition keeps the original joint type and uses the rebuilt origins.
                AssemblyJointDefinition newDef =
                    assemblyDocument.ComponentDefinition.Joints.CreateAssemblyJointDefinition(
                        def.JointType,
                        intentOne,
                        intentTwo);

                LogJointDiagnostic(joint, log);

                // TrySet swallows per-property errors so one bad field doesn't
                // abort the rest of the joint.
                TrySet(() => { newDef.Gap = def.Gap; }, log, $"{joint.Name}: Gap");
                // All definition values are copied before Joints.Add, so the new joint is created
                // with them in place.
                TrySet(() => { newDef.LinearPosition = def.LinearPosition; }, log, $"{joint.Name}: LinearPosition");
                TrySet(() => { newDef.AngularPosition = def.AngularPosition; }, log, $"{joint.Name}: AngularPosition");
                TrySet(() => { newDef.LinearPositionStartLimit = def.LinearPositionStartLimit; }, log, $"{joint.Name}: LinearPositionStartLimit");
                TrySet(() => { newDef.LinearPositionEndLimit = def.LinearPositionEndLimit; }, log, $"{joint.Name}: LinearPositionEndLimit");
                TrySet(() => { newDef.AngularPositionStartLimit = def.AngularPositionStartLimit; }, log, $"{joint.Name}: AngularPositionStartLimit");
                TrySet(() => { newDef.AngularPositionEndLimit = def.AngularPositionEndLimit; }, log, $"{joint.Name}: AngularPositionEndLimit");
                TrySet(() => { newDef.HasLinearPositionStartLimit = def.HasLinearPositionStartLimit; }, log, $"{joint.Name}: HasLinearPositionStartLimit");
                TrySet(() => { newDef.HasLinearPositionEndLimit = def.HasLinearPositionEndLimit; }, log, $"{joint.Name}: HasLinearPositionEndLimit");
                TrySet(() => { newDef.HasAngularPositionLimits = def.HasAngularPositionLimits; }, log, $"{joint.Name}: HasAngularPositionLimits");
                TrySet(() => { newDef.FlipOriginDirection = def.FlipOriginDirection; }, log, $"{joint.Name}: FlipOriginDirection");
                TrySet(() => { newDef.FlipAlignmentDirection = def.FlipAlignmentDirection; }, log, $"{joint.Name}: FlipAlignmentDirection");

                // Suppressed and Locked are properties of the joint, not of its definition, so
                // they can only be copied after the joint exists.
                AssemblyJoint newJoint = assemblyDocument.ComponentDefinition.Joints.Add(newDef);
                TrySet(() => { newJoint.Suppressed = joint.Suppressed; }, log, $"{joint.Name}: Suppressed");
                TrySet(() => { newJoint.Locked = joint.Locked; }, log, $"{joint.Name}: Locked");

                SetCopiedName(newJoint, joint.Name, reservedNames, log);

                CopyWithMatesRow jointRow = new CopyWithMatesRow(
                    displayName: newJoint.Name,
                    kind: CopyWithMatesRowKind.Joint,
                    constraint: null,
                    joint: newJoint,
                    offsetParameter: null,
                    unitsType: Inventor.UnitsTypeEnum.kDefaultDisplayLengthUnits);
                // Unlike constraint rows, the check state comes from the original joint's
                // Suppressed value, not from the new joint.
                jointRow.IsChecked = !joint.Suppressed;
                jointRow.ReferenceKey = CaptureReferenceKey(assemblyDocument, newJoint, log);
                rows.Add(jointRow);
                recreated++;
            }
            catch (Exception ex)
            {
                // Unlike the constraint loop, no row is kept here, even when the exception came
                // after Joints.Add had already created the joint.
                failed++;
                if (log != null)
                {
                    log($"Failed to recreate joint '{joint.Name}': {ex.Message}");
                }
            }
        }

        // Tuple order is recreated, skipped, failed, matching RecreateConstraints.
        return (recreated, skipped, failed);
    }
}
