/*
 * Finds, checks and highlights top-level component occurrences of an Inventor assembly, then swaps
 * a set of them to another file inside one undoable transaction. An occurrence counts as usable
 * only if it sits directly under the assembly, has a backing document, and is not the assembly
 * file itself. The same three checks guard both a silent preselection lookup and an interactive
 * pick, and the pick reports rejections to the user before returning a Canceled status. Matching
 * siblings can be gathered by file path, highlighted, and passed in a request to
 * ReplaceWithSelected. The only document state touched is the SelectSet and the highlight sets,
 * which are returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Inventor;

namespace ToolsModule
{
    /// <summary>
    /// Request contract for replacing one or more occurrences with a selected source file.
    /// </summary>
    internal sealed record ReplaceWithSelectedRequest(
        AssemblyDocument AssemblyDocument,
        IReadOnlyList<ComponentOccurrence> OccurrencesToReplace,
        string SourceFilePath);

    /// <summary>
    /// Result of a pick operation.
    /// </summary>
    internal sealed record PickOccurrenceResult(
        PickOccurrenceResultStatus Status,
        ComponentOccurrence? Occurrence);

    /// <summary>
    /// Picks and validates first-level occurrences and replaces occurrences with a selected file.
    /// </summary>
    internal static class ReplaceWithSelectedService
    {
        /// <summary>
        /// Returns the preselected first-level occurrence or null when there is no valid preselection.
        /// </summary>
        internal static ComponentOccurrence? TryGetPreselectedFirstLevelOccurrence(AssemblyDocument assemblyDocument)
        {
            // The argument check sits outside the try so a null document throws instead of being
            // reported as no preselection.
            ArgumentNullException.ThrowIfNull(assemblyDocument);

            try
            {
                // Zero or several selected items both yield null, so an ambiguous selection never
                // picks one of them.
                if (assemblyDocument.SelectSet.Count != 1)
                    return null;

                // SelectSet is a 1-based COM collection, and its single item may be a face, edge
                // or other non-occurrence object.
                if (assemblyDocument.SelectSet[1] is not ComponentOccurrence occurrence)
                    return null;

                if (!IsFirstLevelOccurrence(assemblyDocument, occurrence))
                    return null;

                if (IsVirtualComponent(occurrence))
                    return null;

                if (IsActiveTopAssembly(assemblyDocument, occurrence))
                    return null;

                return occurrence;
            }
            catch
            {
                // Any COM failure while reading the selection is reported the same way as having
                // no valid preselection.
                return null;
            }
        }

        /// <summary>
        /// Prompts the user to select a first-level assembly occurrence.
        /// </summary>
        internal static PickOccurrenceResult PickFirstLevelOccurrence(Inventor.Application invApp, AssemblyDocument assemblyDocument, string prompt)
        {
            ArgumentNullException.ThrowIfNull(invApp);
            ArgumentNullException.ThrowIfNull(assemblyDocument);

            object? picked;
            try
            {
                // Clearing first keeps an earlier selection from lingering alongside the
                // interactive pick.
                assemblyDocument.SelectSet.Clear();
                // The filter limits picking to assembly occurrences; a null or non-occurrence
                // result is treated as a cancel below.
                picked = invApp.CommandManager.Pick(SelectionFilterEnum.kAssemblyOccurrenceFilter, prompt);
            }
            catch
            {
                // An exception from Pick is reported as a user cancel, not as an error.
                return new PickOccurrenceResult(PickOccurrenceResultStatus.Canceled, null);
            }

            if (picked is not ComponentOccurrence occurrence)
                return new PickOccurrenceResult(PickOccurrenceResultStatus.Canceled, null);

            // Each rejection shows a message and then returns Canceled, so the status alone cannot
            // tell a user cancel from an invalid pick.
            if (!IsFirstLevelOccurrence(assemblyDocument, occurrence))
            {
                MessageBox.Show("Only first-level assembly components can be selected.",
                    "Replace selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return new PickOccurrenceResult(PickOccurrenceResultStatus.Canceled, null);
            }

            if (IsVirtualComponent(occurrence))
            {
                MessageBox.Show("Virtual components cannot be used for replacement.",
                    "Replace selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return new PickOccurrenceResult(PickOccurrenceResultStatus.Canceled, null);
            }

            if (IsActiveTopAssembly(assemblyDocument, occurrence))
            {
                MessageBox.Show("The active top assembly cannot be used for replacement.",
                    "Replace selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return new PickOccurrenceResult(PickOccurrenceResultStatus.Canceled, null);
            }

            return new PickOccurrenceResult(PickOccurrenceResultStatus.Selected, occurrence);
        }

        /// <summary>
        /// Selects a single component occurrence in Inventor.
        /// </summary>
        internal static void SelectOccurrence(AssemblyDocument assemblyDocument, ComponentOccurrence occurrence)
        {
            ArgumentNullException.ThrowIfNull(assemblyDocument);
            ArgumentNullException.ThrowIfNull(occurrence);

            try
            {
                // Selection is best effort; failures are swallowed and the previous selection may
                // already be cleared.
                assemblyDocument.SelectSet.Clear();
                assemblyDocument.SelectSet.Select(occurrence);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resolves the file path for a component occurrence's definition document.
        /// </summary>
        internal static string GetOccurrenceFileName(ComponentOccurrence occurrence)
        {
            ArgumentNullException.ThrowIfNull(occurrence);

            // The cast yields null when the definition's document is not a Document, which turns
            // into an InvalidOperationException.
            var doc = occurrence.Definition.Document as Document
                ?? throw new InvalidOperationException("The selected component document could not be resolved.");

            var path = doc.FullFileName;
            // An unsaved document has no usable path, so it can serve neither as a replacement
            // source nor for path comparison.
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidOperationException("The selected component must be saved before it can be used.");

            return path;
        }

        /// <summary>
        /// Gets a friendly display name for an occurrence's definition.
        /// </summary>
        internal static string GetOccurrenceDisplayName(ComponentOccurrence occurrence)
        {
            ArgumentNullException.ThrowIfNull(occurrence);

            try
            {
                var doc = occurrence.Definition.Document as Document;
                // Falls back to the occurrence name when the document is missing or reading it
                // throws.
                return doc?.DisplayName ?? occurrence.Name;
            }
            catch
            {
                return occurrence.Name;
            }
        }

        /// <summary>
        /// Finds all first-level occurrences whose definition has the same source file path.
        /// </summary>
        internal static IReadOnlyList<ComponentOccurrence> FindSameFileFirstLevelOccurrences(
            AssemblyDocument assemblyDocument,
            ComponentOccurrence occurrence)
        {
            ArgumentNullException.ThrowIfNull(assemblyDocument);
            ArgumentNullException.ThrowIfNull(occurrence);

            // Unlike the sibling lookups below, a failure to resolve the target's own file
            // propagates to the caller.
            var targetFile = GetOccurrenceFileName(occurrence);
            var matches = new List<ComponentOccurrence>();
            var root = assemblyDocument.ComponentDefinition;

            // Only direct children of the assembly are scanned; nested occurrences are never
            // matched.
            foreach (ComponentOccurrence occ in root.Occurrences)
            {
                try
                {
                    // Siblings whose file cannot be resolved, such as virtual or unsaved ones,
                    // throw here and are skipped.
                    var occFile = GetOccurrenceFileName(occ);
                    // Paths compare case-insensitively, so "C:\Parts\Bolt.ipt" matches
                    // "c:\parts\bolt.ipt"; the passed occurrence itself is included when it is
                    // first-level.
                    if (string.Equals(occFile, targetFile, StringComparison.OrdinalIgnoreCase))
                        matches.Add(occ);
                }
                catch
                {
                }
            }

            return matches;
        }

        /// <summary>
        /// Creates a highlight set for the given occurrences.
        /// </summary>
        internal static HighlightSet? HighlightOccurrences(AssemblyDocument assemblyDocument, IReadOnlyList<ComponentOccurrence> occurrences)
        {
            ArgumentNullException.ThrowIfNull(assemblyDocument);
            ArgumentNullException.ThrowIfNull(occurrences);

            // An empty list returns null rather than creating an empty highlight set.
            if (occurrences.Count == 0)
                return null;

            var highlightSet = assemblyDocument.CreateHighlightSet();
            // RGB 255, 160, 0 gives an orange highlight, the same color HighlightEntities uses; a
            // failure creating the set or color propagates here, unlike in HighlightEntities.
            highlightSet.Color = assemblyDocument.Parent.TransientObjects.CreateColor(255, 160, 0);

            foreach (var occurrence in occurrences)
            {
                try
                {
                    highlightSet.AddItem(occurrence);
                }
                catch
                {
                }
            }

            return highlightSet;
        }

        /// <summary>
        /// Highlights a single generic object. Returns null when there is nothing to highlight or Inventor cannot highlight it safely.
        /// </summary>
        internal static HighlightSet? HighlightEntity(AssemblyDocument assemblyDocument, object? entity)
        {
            if (entity is null)
                return null;

            // Wraps the single entity so it goes through the same creation and skip logic as a
            // list.
            return HighlightEntities(assemblyDocument, new[] { entity });
        }

        /// <summary>
        /// Highlights generic assembly entities. Returns null when Inventor cannot highlight them safely.
        /// </summary>
        internal static HighlightSet? HighlightEntities(AssemblyDocument assemblyDocument, IReadOnlyList<object> entities)
        {
            ArgumentNullException.ThrowIfNull(assemblyDocument);
            ArgumentNullException.ThrowIfNull(entities);

            if (entities.Count == 0)
                return null;

            try
            {
                var highlightSet = assemblyDocument.CreateHighlightSet();
                highlightSet.Color = assemblyDocument.Parent.TransientObjects.CreateColor(255, 160, 0);

                foreach (var entity in entities)
                {
                    try
                    {
                        highlightSet.AddItem(entity);
                    }
                    catch
                    {
                        // Skip invalid highlight targets and highlight the remaining objects.
                    }
                }

                return highlightSet;
            }
            catch
            {
                // Failure to create the set or assign its color returns null instead of throwing.
                return null;
            }
        }

        /// <summary>
        /// Performs the replace operation on the assembly document.
        /// </summary>
        internal static void ReplaceWithSelected(ReplaceWithSelectedRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(request.AssemblyDocument);
            ArgumentNullException.ThrowIfNull(request.OccurrencesToReplace);
            ArgumentException.ThrowIfNullOrWhiteSpace(request.SourceFilePath);

            if (request.OccurrencesToReplace.Count == 0)
                throw new InvalidOperationException("No occurrences to replace.");

            // Every occurrence is validated before the transaction starts, so one bad entry aborts
            // with nothing changed.
            foreach (var occurrence in request.OccurrencesToReplace)
            {
                if (!IsFirstLevelOccurrence(request.AssemblyDocument, occurrence))
                    throw new InvalidOperationException($"Occurrence '{occurrence.Name}' is not a first-level assembly component.");
            }

            var tm = request.AssemblyDocument.Parent.TransactionManager;
            // A single transaction makes the whole batch one undo step and lets a failure roll
            // back earlier replacements.
            var transaction = tm.StartTransaction(request.AssemblyDocument, "Replace with selected");
            try
            {
                foreach (var occurrence in request.OccurrencesToReplace)
                {
                    try
                    {
                        // Passing false replaces only this occurrence, not every occurrence of the
                        // same file, so exactly the listed ones change.
                        occurrence.Replace(request.SourceFilePath, false);
                    }
                    catch (Exception ex)
                    {
                        // The wrapped message names the failing occurrence and keeps the original
                        // exception as its inner exception.
                        throw new InvalidOperationException(
                            $"Failed to replace occurrence '{occurrence.Name}': {ex.Message}", ex);
                    }
                }

                // The assembly is updated before End so the recompute is part of the same
                // transaction.
                request.AssemblyDocument.Update();
                transaction.End();
            }
            catch
            {
                try
                {
                    // Abort errors are swallowed so they cannot hide the exception that caused the
                    // rollback.
                    transaction.Abort();
                }
                catch
                {
                }

                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
        }

        private static bool IsFirstLevelOccurrence(AssemblyDocument assemblyDocument, ComponentOccurrence occurrence)
        {
            var root = assemblyDocument.ComponentDefinition;
            // Each call scans every top-level occurrence, so repeated checks over a list cost one
            // scan per item.
            foreach (ComponentOccurrence occ in root.Occurrences)
            {
                // Matching by Name as well as by reference lets an occurrence obtained through a
                // different COM wrapper still count as first-level; the name match applies only to
                // occurrences without a parent occurrence, as names are unique only within one level.
                if (ReferenceEquals(occ, occurrence)
                    || (occurrence.ParentOccurrence == null && string.Equals(occ.Name, occurrence.Name, StringComparison.Ordinal)))
                    return true;
            }

            return false;
        }

        private static bool IsVirtualComponent(ComponentOccurrence occurrence)
        {
            try
            {
                // kNoDocument marks a component with no file behind it; if reading the type
                // throws, the occurrence is treated as not virtual.
                return occurrence.DefinitionDocumentType == DocumentTypeEnum.kNoDocument;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsActiveTopAssembly(AssemblyDocument assemblyDocument, ComponentOccurrence occurrence)
        {
            try
            {
                // A null or non-Document definition document means the occurrence cannot be the
                // assembly itself.
                var doc = occurrence.Definition.Document as Document;
                if (doc == null)
                    return false;

                // An occurrence whose file path equals the open assembly's path, ignoring case, is
                // rejected as the active top assembly.
                return string.Equals(doc.FullFileName, assemblyDocument.FullFileName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
