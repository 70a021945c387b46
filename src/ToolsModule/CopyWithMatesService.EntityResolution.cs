/*
 * Re-scopes geometry that constraints and joints reference from a source occurrence onto its copy.
 * ResolveEntityForOccurrence unwraps the entity to native geometry and first tries a direct proxy
 * on the copy. Failing that, it finds the deepest occurrence under the source whose definition
 * owns that geometry, walks a parallel path down the copy, and stacks proxies bottom-up; as a last
 * resort it proxies the containing occurrence onto the copy. Most helpers catch runtime and
 * dynamic failures, log through the optional callback and return null, so a caller can move to its
 * next strategy.
 */
using Inventor;
using System;
using System.Collections.Generic;

namespace ToolsModule
{
    internal static partial class CopyWithMatesService
    {

        /// <summary>
        /// Returns null for any object that is neither an AssemblyConstraint nor an AssemblyJoint,
        /// for an empty key, or when the read throws. In the last case the runtime type name is
        /// logged.
        /// </summary>
        private static byte[] CaptureReferenceKey(AssemblyDocument assemblyDocument, object constraintOrJoint, Action<string> log)
        {
            try
            {
                // GetReferenceKey fills the array through ref; starting from an empty array lets
                // the length test below tell whether anything was written.
                byte[] key = Array.Empty<byte>();
                switch (constraintOrJoint)
                {
                    case AssemblyConstraint constraint:
                        constraint.GetReferenceKey(ref key, 0);
                        break;
                    case AssemblyJoint joint:
                        joint.GetReferenceKey(ref key, 0);
                        break;
                    default:
                        return null;
                }

                // An empty key is handled exactly like no key, so callers only need to check for
                // null.
                return key is { Length: > 0 } ? key : null;
            }
            catch (Exception ex)
            {
                log?.Invoke($"Could not capture reference key for '{constraintOrJoint.GetType().Name}': {ex.Message}");
                return null;
            }
        }

        private static GeometryIntent RebuildOrigin(
            AssemblyDocument assemblyDocument, ComponentOccurrence copy, GeometryIntent origin,
            bool isSourceSide, Action<string> log)
        {
            // Only source-side origins are moved. An origin from the other side already lives in
            // the assembly and is returned unchanged.
            if (!isSourceSide) return origin;
            dynamic d = origin.Geometry;
            object unScoped = GetNativeGeometry(d, log);
            // Throws rather than returning null, so a failed origin stops the rebuild of that
            // joint. The new intent keeps the original Intent value.
            if (unScoped == null || !TryCreateGeometryProxy(copy, unScoped, out var proxy, log))
                throw new InvalidOperationException($"Could not re-scope joint origin geometry (type {TypeName(origin.Geometry)}).");

            return assemblyDocument.ComponentDefinition.CreateGeometryIntent(proxy, origin.Intent);
        }

        private static object ResolveEntityForOccurrence(
            object geometry, ComponentOccurrence source, ComponentOccurrence copy, Action<string> log, string constraintName)
        {
            // The placeholder is used only in log and exception messages.
            constraintName ??= "<unnamed>";
            var native = GetNativeGeometry(geometry, log);
            if (native == null)
                throw new InvalidOperationException(
                    $"Could not re-scope geometry for constraint '{constraintName}' (type {TypeName(geometry)}): no native geometry.");


            // Unwrapping the full proxy chain gives the part-level object, which the proxy and
            // owner lookups below compare against.
            native = FullyUnwrapNative(native, log);

            var owner = GetContainingOccurrence(geometry, log);
            // No readable owner, or an owner equal to the source, means the entity belongs
            // directly to the source, so a single proxy on the copy may be enough.
            if (owner == null || SameOccurrence(owner, source))
            {

                if (TryProxyOnCopy(copy, source, native, out var proxy, log))
                {
                    LogEntityProbe(constraintName, geometry, native, owner, log);
                    return proxy;
                }


                // The direct proxy can fail when the native actually belongs to an occurrence
                // nested inside the source. Searching the source subtree by owning definition
                // recovers that leaf.
                var discovered = FindLeafOccurrenceOwningNative(source, native, log);
                if (discovered != null)
                {
                    log?.Invoke($"Re-scope '{constraintName}': direct proxy failed; " +
                                $"discovered leaf '{SafeName(discovered)}' under '{SafeName(source)}'.");
                    var mapped = MapNestedEntityToCopy(geometry, native, source, copy, discovered, log);
                    if (mapped != null) return mapped;
                }


            }
            else
            {


                // The owner is some other occurrence, expected to sit below the source.
                // MapNestedEntityToCopy returns null when its parent chain never reaches the
                // source.
                var mapped = MapNestedEntityToCopy(geometry, native, source, copy, owner, log);
                if (mapped != null) return mapped;
            }

            // Last resort when every mapping returned null: the containing occurrence, or the
            // geometry itself when there is none, is reduced to native and proxied onto the copy.
            // If that also fails, the constraint is reported as unresolvable.
            var host = GetContainingOccurrence(geometry, log) ?? geometry;
            var hostDef = GetNativeGeometry(host, log);
            if (hostDef != null && TryCreateGeometryProxy(copy, hostDef, out var fallback, log))
                return fallback;
            throw new InvalidOperationException(
                $"Could not re-scope geometry for constraint '{constraintName}' (type {TypeName(geometry)}).");
        }

        /// <summary>
        /// Reads NativeObject repeatedly, peeling one proxy layer per pass. It stops when the
        /// member is missing (the dynamic read throws), returns null, or returns the same object.
        /// The cap of 8 passes prevents an endless loop on a self-referencing chain. Example: a
        /// two-level proxy logs peel levels 1 and 2, then returns the part-level object.
        /// </summary>
        private static object FullyUnwrapNative(object geometry, Action<string> log)
        {
            var current = geometry;
            for (var i = 0; i < 8; i++)
            {
                object native = null;
                try
                {
                    native = ((dynamic)current).NativeObject;
                }
                catch { break; }

                if (native == null || ReferenceEquals(native, current)) break;
                log?.Invoke($"FullyUnwrapNative: peel level {i + 1} -> {TypeName(native)}.");
                current = native;
            }

            return current;
        }

        private static ComponentOccurrence FindLeafOccurrenceOwningNative(
            ComponentOccurrence root, object native, Action<string> log)
        {
            var targetDef = GetOwningComponentDefinition(native, log);
            var nativeTransientKey = TryTransientKey(native);
            log?.Invoke($"FindLeaf: native={TypeName(native)} tk={nativeTransientKey?.ToString() ?? "<null>"} " +
                        $"owningDef={SafeDefinitionDocName(targetDef)} rootDefIsPart={root.Definition is PartComponentDefinition}.");
            if (targetDef == null)
            {
                log?.Invoke("FindLeaf: could not resolve the native's owning definition; abort.");
                return null;
            }

            // A bestDepth of -1 lets the first match at any depth, including the root at depth 0,
            // become the candidate.
            ComponentOccurrence best = null;
            int bestDepth = -1;
            foreach (var (occ, depth) in EnumerateOccurrenceTreeWithDepth(root))
            {
                if (!DefinitionMatches(occ.Definition, targetDef)) continue;
                // A deeper match always wins. At equal depth, a later part occurrence replaces an
                // earlier assembly one; otherwise the first match found is kept. Example: matches
                // at depths 2 and 3 yield the depth-3 occurrence.
                var better = depth > bestDepth
                             || (depth == bestDepth && best != null
                                 && best.Definition is not PartComponentDefinition
                                 && occ.Definition is PartComponentDefinition);
                if (!better) continue;
                best = occ;
                bestDepth = depth;
            }

            if (best != null)
                log?.Invoke($"FindLeaf: picked '{SafeName(best)}' depth={bestDepth} (part leaf, owns native {TypeName(native)}).");
            else
                log?.Invoke($"FindLeaf: no occurrence under '{SafeName(root)}' matches owning part def '{SafeDefinitionDocName(targetDef)}'.");
            return best;
        }

        /// <summary>
        /// First asks the native itself for a ComponentDefinition property, then climbs Parent. At
        /// each parent it accepts either the parent being a definition or the parent exposing one.
        /// Each member read has its own empty catch, so a type lacking a member only skips that
        /// check.
        /// </summary>
        private static ComponentDefinition GetOwningComponentDefinition(object native, Action<string> log)
        {
            try
            {
                dynamic d = native;


                try { if (d.ComponentDefinition is ComponentDefinition cd1) return cd1; } catch { }

                dynamic parent = null;
                try { parent = d.Parent; } catch { }
                var hops = 0;
                // The post-increment allows at most four parents to be examined before giving up
                // with null.
                while (parent != null && hops++ < 4)
                {
                    if (parent is ComponentDefinition cd2) return cd2;
                    dynamic p = parent;
                    try { if (p.ComponentDefinition is ComponentDefinition cd3) return cd3; } catch { }
                    dynamic grand = null;
                    try { grand = p.Parent; } catch { }
                    parent = grand;
                }
            }
            catch (Exception ex)
            {
                log?.Invoke($"GetOwningComponentDefinition failed: {ex.Message}");
            }

            return null;
        }

        private static bool DefinitionMatches(ComponentDefinition a, ComponentDefinition b)
        {
            // Definitions match when they are the same reference, or when their documents' full
            // names agree ignoring case. Any failure while reading the names counts as no match.
            if (ReferenceEquals(a, b)) return true;
            try
            {
                dynamic da = a, db = b;
                return string.Equals(da.Document?.FullDocumentName, db.Document?.FullDocumentName, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Iterative depth-first preorder with an explicit stack. The root comes first at depth 0.
        /// Children are pushed in SubOccurrences order and therefore visited in reverse.
        /// </summary>
        private static IEnumerable<(ComponentOccurrence occ, int depth)> EnumerateOccurrenceTreeWithDepth(ComponentOccurrence root)
        {
            var stack = new Stack<(ComponentOccurrence, int)>();
            stack.Push((root, 0));
            while (stack.Count > 0)
            {
                var (occ, depth) = stack.Pop();
                // Yielding before reading children lets a caller stop early without touching
                // deeper sub-occurrences.
                yield return (occ, depth);
                try
                {
                    foreach (ComponentOccurrence child in occ.SubOccurrences)
                        stack.Push((child, depth + 1));
                }
                catch { }
            }
        }

        /// <summary>
        /// Used only to format log text; null gives "&lt;null&gt;" and a failed read gives
        /// "&lt;error&gt;".
        /// </summary>
        private static string SafeDefinitionDocName(ComponentDefinition definition)
        {
            try { return (string)((dynamic)definition)?.Document?.FullDocumentName ?? "<null>"; }
            catch { return "<error>"; }
        }

        /// <summary>
        /// Example: with source S containing A containing leaf B, and copy C, the source path is
        /// [S, A, B] and the copy path becomes [C, A', B']. The native is proxied on B' using B as
        /// its counterpart. That proxy is then proxied on A', and the result again on C. Any
        /// missing step returns null.
        /// </summary>
        private static object MapNestedEntityToCopy(
            object geometry, object native, ComponentOccurrence source, ComponentOccurrence copy, ComponentOccurrence leafOwner, Action<string> log)
        {
            try
            {
                var sourcePath = new List<ComponentOccurrence>();
                for (var cur = leafOwner; cur != null; cur = GetParentOccurrence(cur, log))
                {
                    // Inserting at the front keeps the list ordered from the source down to the
                    // leaf while the walk climbs upward.
                    sourcePath.Insert(0, cur);
                    if (SameOccurrence(cur, source)) break;
                }

                // If the climb ran out of parents before meeting the source, the first element is
                // not the source, and the leaf is not under it.
                if (sourcePath.Count == 0 || !SameOccurrence(sourcePath[0], source))
                {
                    log?.Invoke($"Nested map '{NameOrUnknown(geometry)}': could not resolve path to source '{SafeName(source)}'; skipping.");
                    return null;
                }

                var copyPath = new List<ComponentOccurrence> { copy };
                var curCopy = copy;
                for (var i = 1; i < sourcePath.Count; i++)
                {
                    var wanted = sourcePath[i];
                    // Each level is matched only among the children of the copy occurrence found
                    // one level up, so the copy path mirrors the source path step by step.
                    var child = FindChildByDefinitionAndName(curCopy, wanted, log);
                    if (child == null)
                    {
                        log?.Invoke($"Nested map '{NameOrUnknown(geometry)}': no parallel sub-occurrence for '{SafeName(wanted)}' under '{SafeName(curCopy)}'; skipping.");
                        return null;
                    }

                    copyPath.Add(child);
                    curCopy = child;
                }


                var curNative = native;
                for (var i = copyPath.Count - 1; i >= 0; i--)
                {
                    object proxy;
                    bool ok;
                    // Only the deepest level receives its source counterpart through
                    // TryProxyOnCopy. Higher levels just wrap the proxy built one level below.
                    // When the leaf is the source itself, the single pass takes the TryProxyOnCopy
                    // branch.
                    if (i == copyPath.Count - 1)
                        ok = TryProxyOnCopy(copyPath[i], sourcePath[i], curNative, out proxy, log);
                    else
                        ok = TryCreateGeometryProxy(copyPath[i], curNative, out proxy, log);
                    if (!ok)
                    {
                        log?.Invoke($"Nested map '{NameOrUnknown(geometry)}': proxy on '{SafeName(copyPath[i])}' failed; skipping.");
                        return null;
                    }

                    curNative = proxy;
                }

                LogEntityProbe(NameOrUnknown(geometry), geometry, native, leafOwner, log);
                log?.Invoke($"Nested map '{NameOrUnknown(geometry)}': mapped via occurrence path depth={copyPath.Count} on '{SafeName(copy)}'.");
                return curNative;
            }
            catch (Exception ex)
            {
                log?.Invoke($"Nested map '{NameOrUnknown(geometry)}' failed: {ex.Message}; skipping constraint.");
                return null;
            }
        }

        /// <summary>
        /// Two passes over the copy's children. The first returns a child whose definition matches
        /// and whose name also matches, ignoring case. The second accepts a definition-only match,
        /// but only when exactly one child matches. Example: the copy holds Bolt:1 and Bolt:2 of
        /// the same document and the source child is Bolt:3, so the result is null because the
        /// choice is ambiguous.
        /// </summary>
        private static ComponentOccurrence FindChildByDefinitionAndName(
            ComponentOccurrence parent, ComponentOccurrence srcChild, Action<string> log)
        {
            try
            {
                var srcDefDoc = SafeFullDocName(srcChild);
                ComponentOccurrence nameMatch = null;
                foreach (ComponentOccurrence child in parent.SubOccurrences)
                {
                    var defMatch = ReferenceEquals(child.Definition, srcChild.Definition)
                                   || string.Equals(SafeFullDocName(child), srcDefDoc, StringComparison.OrdinalIgnoreCase);
                    if (!defMatch) continue;
                    if (string.Equals(child.Name, srcChild.Name, StringComparison.OrdinalIgnoreCase))
                        return child;
                }

                foreach (ComponentOccurrence child in parent.SubOccurrences)
                {
                    var defMatch = ReferenceEquals(child.Definition, srcChild.Definition)
                                   || string.Equals(SafeFullDocName(child), srcDefDoc, StringComparison.OrdinalIgnoreCase);
                    if (!defMatch) continue;
                    if (nameMatch != null) return null;
                    nameMatch = child;
                }

                return nameMatch;
            }
            catch (Exception ex)
            {
                log?.Invoke($"FindChildByDefinitionAndName: read failed: {ex.Message}.");
                return null;
            }
        }

        private static ComponentOccurrence GetParentOccurrence(ComponentOccurrence occ, Action<string> log)
        {
            try
            {
                // The dynamic read plus the as cast yields null for a top-level occurrence or a
                // non-occurrence parent, which ends the upward walk in MapNestedEntityToCopy.
                ComponentOccurrence parent = ((dynamic)occ).ParentOccurrence as ComponentOccurrence;
                return parent;
            }
            catch (Exception ex)
            {
                log?.Invoke($"GetParentOccurrence: read failed: {ex.Message}.");
                return null;
            }
        }

        private static string SafeFullDocName(ComponentOccurrence occ)
        {
            // A null descriptor gives "<unknown>" and a failed read gives "<error>". These text
            // values take part in the case-insensitive definition comparison.
            try { return occ.ReferencedDocumentDescriptor?.FullDocumentName ?? "<unknown>"; }
            catch { return "<error>"; }
        }
    }
}
