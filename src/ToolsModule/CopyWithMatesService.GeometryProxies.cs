/*
 * Resolves the two sides of an assembly constraint and re-creates their geometry as proxies on a
 * copied occurrence. GetConstraintSideOccurrence and TryGetConstraintEntity read a constraint
 * side, GetNativeGeometry unwraps it, and TryProxyOnCopy runs a fixed chain of matching strategies
 * against the copy's part definition. Almost every helper reads properties through dynamic and
 * turns exceptions into null, false or "?", so one unreadable object does not stop the caller.
 * Failures surface only through the optional log delegate. No state is shared between the helpers:
 * each works only on its arguments.
 */
using System;
using Inventor;

namespace ToolsModule
{
    internal static partial class CopyWithMatesService
    {
        /// <summary>
        /// Returns the geometry's Name when the dynamic read yields a non-empty string; a missing
        /// property, a non-string value or a thrown error falls through to TypeName.
        /// </summary>
        private static string NameOrUnknown(object geometry)
        {
            if (geometry == null) return TypeName(geometry);
            try
            {
                dynamic d = geometry;
                string name = d.Name as string;
                if (!string.IsNullOrEmpty(name)) return name;
            }
            catch
            {
            }
            return TypeName(geometry);
        }

        // Records what a constraint side read back as, together with its native
        // form and owners. The probe is read-only.
        private static void LogEntityProbe(string constraintName, object original, object native,
            ComponentOccurrence owner, Action<string> log)
        {
            // Without a log delegate the probe returns before making any of its reads.
            // GetContainingOccurrence is passed a null log so that its own failures add nothing to
            // the probe line.
            if (log == null) return;
            log($"CopyWithMates.Probe: '{constraintName}' read={DescribeEntity(original)} owner={SafeName(owner)} " +
                $"native={DescribeEntity(native)} nativeOwner={SafeName(GetContainingOccurrence(native, null))} " +
                $"surface={SafeSurface(original)}.");
        }

        /// <summary>
        /// "?" covers a null entity, a missing SurfaceType and a failed cast alike. A value not
        /// defined in SurfaceTypeEnum prints as its number.
        /// </summary>
        private static string SafeSurface(object entity)
        {
            if (entity == null) return "?";
            try
            {
                dynamic d = entity;
                return ((SurfaceTypeEnum)d.SurfaceType).ToString();
            }
            catch
            {
                return "?";
            }
        }

        // Returns the wrapped NativeObject when the geometry exposes one that
        // differs from itself; otherwise the geometry is used as it is.
        private static object GetNativeGeometry(object geometry, Action<string> log = null)
        {
            if (geometry == null) return null;
            try
            {
                dynamic d = geometry;
                object native = d.NativeObject;
                // The ReferenceEquals test keeps an object whose NativeObject points back to
                // itself from being reported as wrapped.
                if (native != null && !ReferenceEquals(native, geometry))
                {
                    if (log != null) log($"GetNativeGeometry: resolved native geometry via NativeObject (managedType {geometry.GetType().Name}).");
                    return native;
                }
            }
            catch (Exception nativeException)
            {
                if (log != null) log($"GetNativeGeometry: NativeObject read failed: {nativeException.Message}.");
            }
            // Reached when NativeObject threw and also when it was null or the object itself, so a
            // failed read logs two lines.
            if (log != null) log($"GetNativeGeometry: no NativeObject; treating geometry as native (managedType {geometry.GetType().Name}).");
            return geometry;
        }

        /// <summary>
        /// Null when geometry is null, when the ContainingOccurrence read throws, or when it holds
        /// something other than a ComponentOccurrence.
        /// </summary>
        private static ComponentOccurrence GetContainingOccurrence(object geometry, Action<string> log)
        {
            if (geometry == null) return null;
            try
            {
                dynamic d = geometry;
                return d.ContainingOccurrence as ComponentOccurrence;
            }
            catch (Exception exception)
            {
                if (log != null) log($"GetContainingOccurrence: read failed: {exception.Message}.");
            }
            return null;
        }

        private static bool TryCreateGeometryProxy(ComponentOccurrence occurrence, object geometry,
            out object proxy, Action<string> log)
        {
            // Any exception from CreateGeometryProxy becomes a false result with proxy set to
            // null, which lets TryProxyOnCopy move on to its next strategy.
            try
            {
                occurrence.CreateGeometryProxy(geometry, out proxy);
                return true;
            }
            catch (Exception e)
            {
                proxy = null;
                if (log != null) log($"CreateGeometryProxy failed: {e.Message}.");
                return false;
            }
        }

        // Tries, in order: a direct proxy of the geometry on the copy, a BRep face
        // matched by transient key, a work feature matched by name, and finally the
        // object bound from the geometry's reference key in the copy's document.
        private static bool TryProxyOnCopy(ComponentOccurrence copyOccurrence, ComponentOccurrence sourceOccurrence,
            object native, out object proxy, Action<string> log)
        {
            proxy = null;
            // The first strategy that returns true wins. Later ones run only after every earlier
            // one has returned false, so the reference-key bind is the last resort.
            if (TryCreateGeometryProxy(copyOccurrence, native, out proxy, log)) return true;
            if (TryProxyBRepByTransientKey(copyOccurrence, native, out proxy, log)) return true;
            if (TryProxyWorkFeatureByName(copyOccurrence, native, out proxy, log)) return true;
            try
            {
                Document copyDoc = (Document)copyOccurrence.Definition.Document;
                ReferenceKeyManager keyManager = copyDoc.ReferenceKeyManager;
                // One key context on the copy document's manager is used both to produce the key
                // from the source geometry and to bind it, so the key is read back in the same
                // context.
                int keyContext = keyManager.CreateKeyContext();
                // The key starts empty and GetReferenceKey fills it through the ref parameter.
                byte[] key = Array.Empty<byte>();
                ((dynamic)native).GetReferenceKey(ref key, keyContext);
                object twin = keyManager.BindKeyToObject(ref key, keyContext, out object matchType);
                if (TryCreateGeometryProxy(copyOccurrence, twin, out proxy, log))
                {
                    if (log != null) log($"TryProxyOnCopy: ReferenceKey twin (ctx) proxied on '{SafeName(copyOccurrence)}'.");
                    return true;
                }
            }
            catch (Exception keyException)
            {
                if (log != null) log($"TryProxyOnCopy: ReferenceKey bind failed on '{SafeName(copyOccurrence)}': {keyException.Message}");
            }
            // Guarantees a null proxy on every false path, including an exception thrown before
            // any proxy attempt.
            proxy = null;
            return false;
        }

        /// <summary>
        /// Null when TransientKey is missing, throws, or cannot be converted to long.
        /// </summary>
        private static long? TryTransientKey(object entity)
        {
            try
            {
                dynamic d = entity;
                return (long)d.TransientKey;
            }
            catch
            {
            }
            return null;
        }

        private static bool TryProxyBRepByTransientKey(ComponentOccurrence copyOccurrence, object native,
            out object proxy, Action<string> log)
        {
            proxy = null;
            long? key = TryTransientKey(native);
            // Geometry without a readable TransientKey returns false at once, leaving the
            // work-feature and reference-key steps to try.
            if (key == null) return false;
            // Copies whose definition is not a part, such as sub-assemblies, are skipped because
            // only part bodies are scanned.
            if (!(copyOccurrence.Definition is PartComponentDefinition copyDef))
            {
                if (log != null) log($"TryProxyBRepByTransientKey: skip — '{SafeName(copyOccurrence)}' def is not a part (its {TypeName(copyOccurrence.Definition)}).");
                return false;
            }
            try
            {
                // Linear scan over every face of every body. For example, a source key of 42
                // proxies the first face whose key reads 42; if proxying that face fails, the scan
                // continues to later faces.
                foreach (SurfaceBody body in copyDef.SurfaceBodies)
                {
                    foreach (Face face in body.Faces)
                    {
                        long? faceKey = TryTransientKey(face);
                        if (faceKey != null && faceKey == key.Value && TryCreateGeometryProxy(copyOccurrence, face, out proxy, log))
                        {
                            if (log != null) log($"TryProxyOnCopy: TransientKey match {key.Value} -> proxy on '{SafeName(copyOccurrence)}'.");
                            return true;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // An exception while enumerating abandons the remaining bodies and faces.
                if (log != null) log($"TryProxyBRepByTransientKey: enumerate failed on '{SafeName(copyOccurrence)}': {exception.Message}");
            }
            return false;
        }

        // Work axes, planes and points are matched by InternalName, or by Name
        // when the geometry has no InternalName.
        private static bool TryProxyWorkFeatureByName(ComponentOccurrence copyOccurrence, object native,
            out object proxy, Action<string> log)
        {
            proxy = null;
            if (!(copyOccurrence.Definition is PartComponentDefinition copyDef)) return false;
            string internalName = TryInternalName(native);
            bool byName = string.IsNullOrWhiteSpace(internalName);
            string key = byName ? TryName(native) : internalName;
            if (string.IsNullOrWhiteSpace(key)) return false;
            try
            {
                // Axes are searched first, then planes, then points. A key shared across these
                // kinds therefore resolves to the axis.
                foreach (WorkAxis axis in copyDef.WorkAxes)
                    if (WorkFeatureMatches(axis, byName, key) && TryCreateGeometryProxy(copyOccurrence, axis, out proxy, log))
                    {
                        if (log != null) log($"TryProxyOnCopy: WorkAxis {(byName ? "Name" : "InternalName")} '{key}' proxied on '{SafeName(copyOccurrence)}'.");
                        return true;
                    }
                foreach (WorkPlane plane in copyDef.WorkPlanes)
                    if (WorkFeatureMatches(plane, byName, key) && TryCreateGeometryProxy(copyOccurrence, plane, out proxy, log))
                    {
                        if (log != null) log($"TryProxyOnCopy: WorkPlane {(byName ? "Name" : "InternalName")} '{key}' proxied on '{SafeName(copyOccurrence)}'.");
                        return true;
                    }
                foreach (WorkPoint point in copyDef.WorkPoints)
                    if (WorkFeatureMatches(point, byName, key) && TryCreateGeometryProxy(copyOccurrence, point, out proxy, log))
                    {
                        if (log != null) log($"TryProxyOnCopy: WorkPoint {(byName ? "Name" : "InternalName")} '{key}' proxied on '{SafeName(copyOccurrence)}'.");
                        return true;
                    }
            }
            catch (Exception exception)
            {
                if (log != null) log($"TryProxyWorkFeatureByName: failed on '{SafeName(copyOccurrence)}': {exception.Message}");
            }
            return false;
        }

        private static bool WorkFeatureMatches(object feature, bool byName, string key)
        {
            try
            {
                string value = byName ? TryName(feature) : TryInternalName(feature);
                // Ordinal and case-insensitive, so "XY Plane" matches "xy plane". A null value
                // never equals the non-blank key.
                return string.Equals(value, key, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null when InternalName is missing, throws, or is not a string.
        /// </summary>
        private static string TryInternalName(object something)
        {
            try
            {
                dynamic d = something;
                return d.InternalName as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Null when Name is missing, throws, or is not a string.
        /// </summary>
        private static string TryName(object something)
        {
            try
            {
                dynamic d = something;
                return d.Name as string;
            }
            catch
            {
                return null;
            }
        }

        // Brings the copy onto the source's active model state; if either state
        // cannot be read, nothing is changed.
        private static void AlignCopyModelState(ComponentOccurrence source, ComponentOccurrence copy, Action<string> log)
        {
            try
            {
                // Despite their names, sourceDef and copyDef hold the occurrences themselves, and
                // ActiveModelState is read from them through dynamic.
                dynamic sourceDef = source;
                object sourceValue;
                try
                {
                    sourceValue = sourceDef.ActiveModelState;
                }
                catch
                {
                    return;
                }
                string sourceState = sourceValue as string;
                // A blank or non-string source state counts as unreadable and leaves the copy
                // untouched.
                if (string.IsNullOrWhiteSpace(sourceState)) return;
                dynamic copyDef = copy;
                object copyValue;
                try
                {
                    copyValue = copyDef.ActiveModelState;
                }
                catch
                {
                    return;
                }
                string copyState = copyValue as string;
                // The case-insensitive comparison means states that differ only in case, such as
                // "Master" and "master", are not rewritten.
                if (!string.Equals(copyState, sourceState, StringComparison.OrdinalIgnoreCase))
                {
                    // If the assignment throws, the outer catch logs it and the copy keeps its
                    // previous state.
                    copyDef.ActiveModelState = sourceState;
                    if (log != null) log($"CopyWithMates: aligned copy model state to '{sourceState}'.");
                }
            }
            catch (Exception exception)
            {
                if (log != null) log($"CopyWithMates: could not align copy model state: {exception.Message}");
            }
        }

        /// <summary>
        /// Two distinct wrapper objects count as the same occurrence when their names match
        /// exactly, case-sensitive, and their definitions are either the same object or have full
        /// document names that match ignoring case. If both full names read as null, they also
        /// compare equal.
        /// </summary>
        private static bool SameOccurrence(ComponentOccurrence a, ComponentOccurrence b)
        {
            if (a == null || b == null) return false;
            if (ReferenceEquals(a, b)) return true;
            try
            {
                return string.Equals(a.Name, b.Name, StringComparison.Ordinal)
                    && (ReferenceEquals(a.Definition, b.Definition) || string.Equals(
                        a.Definition?.Document?.FullDocumentName,
                        b.Definition?.Document?.FullDocumentName,
                        StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // A remote occurrence whose name/definition cannot be read is not the same.
                return false;
            }
        }

        /// <summary>
        /// A supplied occurrence is returned unchanged. Otherwise it is recovered from the entity's
        /// ContainingOccurrence, with every failure giving null and nothing logged.
        /// </summary>
        private static ComponentOccurrence SafeGetOccurrence(ComponentOccurrence occurrence, object entity)
        {
            if (occurrence != null) return occurrence;
            if (entity == null) return null;
            try
            {
                return ((dynamic)entity).ContainingOccurrence as ComponentOccurrence;
            }
            catch
            {
                return null;
            }
        }

        private static object TryGetConstraintEntity(AssemblyConstraint constraint, bool sideTwo,
            Action<string> log = null)
        {
            // The side is read as Entity first; when that read fails, Geometry is
            // tried before giving up.
            try
            {
                // Only an exception triggers the Geometry fallback; a null returned by Entity is
                // passed back as it is.
                return sideTwo ? constraint.EntityTwo : constraint.EntityOne;
            }
            catch (Exception entityException)
            {
                try
                {
                    return sideTwo ? constraint.GeometryTwo : constraint.GeometryOne;
                }
                catch (Exception geometryException)
                {
                    if (log != null)
                        log($"TryGetConstraintEntity: Entity and Geometry read failed on " +
                            $"'{SafeConstraintName(constraint)}' ({(sideTwo ? "Two" : "One")}): " +
                            $"entity={entityException.Message}; geometry={geometryException.Message}");
                    return null;
                }
            }
        }

        private static ComponentOccurrence GetConstraintSideOccurrence(AssemblyConstraint constraint, bool sideTwo,
            Action<string> log = null)
        {
            // A direct occurrence read (OccurrenceOne / OccurrenceTwo) is preferred.
            // When it fails or returns nothing, the occurrence is recovered from the
            // side's entity through ContainingOccurrence. A null result means the
            // occurrence could not be resolved.
            ComponentOccurrence occurrence = null;
            try
            {
                occurrence = sideTwo ? constraint.OccurrenceTwo : constraint.OccurrenceOne;
            }
            catch (Exception exception)
            {
                if (log != null)
                    log($"GetConstraintSideOccurrence: Occurrence{(sideTwo ? "Two" : "One")} read failed on " +
                        $"'{SafeConstraintName(constraint)}': {exception.Message}");
            }
            if (occurrence != null) return occurrence;

            // The same log is passed on, so one unresolved side logs at most two lines: the failed
            // occurrence read, plus either the failed entity reads or the failed
            // ContainingOccurrence read.
            object entity = TryGetConstraintEntity(constraint, sideTwo, log);
            if (entity != null) return GetContainingOccurrence(entity, log);
            return null;
        }
    }
}
