/*
 * Finds a reference point for a pattern of custom objects. The extension method walks the
 * pattern's members in order and returns the first origin any member yields. A member's origin
 * comes from the frame origins of its non-deleted custom objects, so a member without such objects
 * is skipped. The result is false, with origin left at Point3D.Origin, when the base is not an
 * evaluation pattern, has no members, or no member yields an origin.
 */
using System.Collections.Generic;
using System.Linq;

using OblaLio.Collections;
using OblaLio.Commands;
using OblaLio.Geometry;
namespace OblaLio
{
    public static class CustomObjectPatternHelper
    {
        public static bool TryGetCustomObjectPatternOrigin(this IPatternBase patternBase, out Point3D origin)
        {
            // An out parameter must be set on every return path, including the early false returns
            // below.
            origin = Point3D.Origin;
            IEvaluationPattern pattern = patternBase as IEvaluationPattern;
            if (pattern == null)
            {
                return false;
            }
            if (pattern.Members.Count == 0)
            {
                return false;
            }
            var members = pattern.Members;
            for (int i = 0; i < members.Count; i++)
            {
                var patternMember = members[i];
                // The first match wins. If member 0 has no live framed custom objects, member 1's
                // origin is used.
                if (TryGetCustomObjectPatternMemberOrigin(patternMember, out origin))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Collects the frame origins of the member's live custom objects. A single origin is
        /// returned as it is; with two or more, origin is set to their centroid.
        /// </summary>
        private static bool TryGetCustomObjectPatternMemberOrigin(IEvaluationPatternMember patternMember, out Point3D origin)
        {
            origin = Point3D.Origin;
            List<Point3D> list = new List<Point3D>();

            foreach (ICustomObject customObject in patternMember.Evaluations.OfType<ICustomObject>())
            {
                IFrame frame;
                Transformations transformations;
                // Deleted objects, and objects whose transform frame cannot be found, add no
                // point.
                if (customObject != null && !customObject.IsDeleted && customObject.TryGetTransformFrame(out frame, out transformations))
                {
                    list.Add(frame.Origin);
                }
            }
            if (!list.Any())
            {
                return false;
            }
            if (list.Count == 1)
            {
                origin = CollectionHelper.GetFirstMember(list);
                return true;
            }
            origin = Point3D.GetCentroid(list.ToArray());
            return true;
        }
    }
}
