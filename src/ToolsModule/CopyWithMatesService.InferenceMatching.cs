/*
 * Copies motion limits from one assembly constraint to its copy, and decides whether a geometry
 * entity fits a given inferred type (none, line or point). Entities are classified by reading
 * their late-bound Type, surface type or edge geometry through dynamic access, with catch-all
 * guards so a failed read yields a null type or false instead of an exception. SafeRead turns a
 * possibly failing read into display text.
 */
using System;
using Inventor;

namespace ToolsModule
{
    internal static partial class CopyWithMatesService
    {
        /// <summary>
        /// Returns silently if either constraint's limits cannot be read or are null. Each flag and
        /// expression is copied in its own try, so one rejected property leaves the others copied.
        /// </summary>
        private static void CopyConstraintLimits(AssemblyConstraint source,
                                                 AssemblyConstraint copy,
                                                 Action<string> log)
        {
            try
            {
                dynamic sourceLimits;
                try { sourceLimits = source.ConstraintLimits; }
                catch { return; }
                if (sourceLimits == null) return;

                dynamic copyLimits;
                try { copyLimits = copy.ConstraintLimits; }
                catch { return; }
                if (copyLimits == null) return;

                try { copyLimits.MinimumEnabled = sourceLimits.MinimumEnabled; } catch { }
                try { copyLimits.MaximumEnabled = sourceLimits.MaximumEnabled; } catch { }
                try { copyLimits.RestingPositionEnabled = sourceLimits.RestingPositionEnabled; } catch { }

                try
                {
                    // An expression is copied only when the source has that bound enabled.
                    if (sourceLimits.MinimumEnabled)
                        copyLimits.Minimum.Expression = sourceLimits.Minimum.Expression;
                }
                catch { }

                try
                {
                    if (sourceLimits.MaximumEnabled)
                        copyLimits.Maximum.Expression = sourceLimits.Maximum.Expression;
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the inner guards, which are logged rather than
                // rethrown.
                log?.Invoke("Could not copy constraint limits: " + ex.Message);
            }
        }

        /// <summary>
        /// Never throws: a null result gives "&lt;null&gt;", and a read throwing with message "x"
        /// gives "&lt;error&gt;:x" under the default fallback.
        /// </summary>
        private static string SafeRead<T>(Func<T> read, string fallback = "<error>")
        {
            try { return read()?.ToString() ?? "<null>"; }
            catch (Exception ex) { return fallback + ":" + ex.Message; }
        }

        /// <summary>
        /// Inference values other than the three handled return false.
        /// </summary>
        private static bool InferredMatches(object entity, InferredTypeEnum inferred)
        {
            ObjectTypeEnum? type = GetEntityType(entity);

            switch (inferred)
            {
                case InferredTypeEnum.kNoInference:
                    return IsFace(type) || IsWorkPlane(type) ||
                           IsEdge(type) || IsWorkAxis(type) || IsPoint(type);

                case InferredTypeEnum.kInferredLine:
                    // Every edge matches a line, so a circular edge matches both line and point
                    // inference.
                    return IsEdge(type) || IsWorkAxis(type) ||
                           (IsFace(type) && IsLineInferringFace(entity));

                case InferredTypeEnum.kInferredPoint:
                    // A point can come from a point, a B-spline or sphere face, or
                    // the centre of a circle or arc edge.
                    return IsPoint(type) ||
                           (IsFace(type) && IsPointInferringFace(entity)) ||
                           IsCircularEdge(entity);

                default:
                    return false;
            }
        }

        private static bool IsPointInferringFace(object entity)
        {
            if (entity == null) return false;
            try
            {
                dynamic face = entity;
                // A non-face, or any failed read of SurfaceType, lands in the catch and counts as
                // not point-inferring.
                SurfaceTypeEnum surface = face.SurfaceType;
                return surface == SurfaceTypeEnum.kBSplineSurface ||
                       surface == SurfaceTypeEnum.kSphereSurface;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Circular/arc-like edges are point-inferring selectors. Non-circular
        /// edges and work axes are line selectors.
        /// </summary>
        private static bool IsCircularEdge(object entity)
        {
            if (entity == null) return false;

            ObjectTypeEnum? type = GetEntityType(entity);
            // Checking the type first keeps non-edges, such as work axes, from being tested as
            // circles.
            if (!IsEdge(type)) return false;

            try
            {
                dynamic edge = entity;
                dynamic geom = edge.Geometry;
                // Tests the geometry object's type, so a straight edge's geometry fails both
                // checks.
                return geom is Arc3d || geom is Circle;
            }
            catch
            {
                return false;
            }
        }

        private static ObjectTypeEnum? GetEntityType(object entity)
        {
            if (entity == null)
                return null;

            // An entity without a readable Type, or whose value cannot be converted, gives null,
            // and every Is* check shown here treats null as no match.
            try { return (ObjectTypeEnum)((dynamic)entity).Type; }
            catch { return null; }
        }

        private static bool IsFace(ObjectTypeEnum? t)
        {
            // Proxy kinds are included so faces reached through an assembly occurrence count the
            // same as faces in the part itself.
            return t == ObjectTypeEnum.kFaceObject ||
                   t == ObjectTypeEnum.kFaceProxyObject;
        }

        private static bool IsEdge(ObjectTypeEnum? t)
        {
            return t == ObjectTypeEnum.kEdgeObject ||
                   t == ObjectTypeEnum.kEdgeProxyObject;
        }
    }
}
