/*
 * Converts Revit bounding boxes into world-aligned outlines and compares outlines. GetOutline
 * transforms the box's eight local corners by its Transform. It passes them to FromPoints, which
 * takes the per-axis minimum and maximum, and wraps the result in an Outline. OutlineModified
 * reports whether two outlines differ, and it counts one null and one non-null outline as a
 * change.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalsavex.Plugin.Revit.Extensions
{
    internal static class BoundingBoxExtensions
    {
        /// <summary>
        /// Example: Min (0,0,0) and Max (2,1,0) turned 90° about Z map the corners to (0,0), (0,2),
        /// (-1,0) and (-1,2), which gives an outline from (-1,0,0) to (0,2,0).
        /// </summary>
        public static Outline GetOutline(this BoundingBoxXYZ boundingBox)
        {
            Transform t = boundingBox.Transform;

            XYZ baseP0 = boundingBox.Min;
            XYZ baseP1 = boundingBox.Max;

            // All eight corners are transformed, so a rotated box yields the outline of the
            // whole box.
            List<XYZ> corners = new List<XYZ>();
            foreach (double x in new[] { baseP0.X, baseP1.X })
            {
                foreach (double y in new[] { baseP0.Y, baseP1.Y })
                {
                    foreach (double z in new[] { baseP0.Z, baseP1.Z })
                    {
                        corners.Add(t.OfPoint(new XYZ(x, y, z)));
                    }
                }
            }

            // FromPoints cannot return null here because eight corners are always supplied.
            BoundingBoxXYZ bounds = FromPoints(corners);
            XYZ minP = bounds.Min;
            XYZ maxP = bounds.Max;
            return new Outline(minP, maxP);
        }

        public static BoundingBoxXYZ FromPoints(IEnumerable<XYZ> points)
        {
            double minX = double.PositiveInfinity;
            double minY = double.PositiveInfinity;
            double minZ = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double maxY = double.NegativeInfinity;
            double maxZ = double.NegativeInfinity;
            bool hasPoints = false;

            foreach (XYZ point in points)
            {
                minX = Math.Min(minX, point.X);
                minY = Math.Min(minY, point.Y);
                minZ = Math.Min(minZ, point.Z);
                maxX = Math.Max(maxX, point.X);
                maxY = Math.Max(maxY, point.Y);
                maxZ = Math.Max(maxZ, point.Z);
                hasPoints = true;
            }

            // Without this check an empty sequence would give infinite, inverted bounds; callers
            // get null instead.
            if (!hasPoints)
            {
                return null;
            }

            return new BoundingBoxXYZ
            {
                Min = new XYZ(minX, minY, minZ),
                Max = new XYZ(maxX, maxY, maxZ)
            };
        }

        public static bool OutlineModified(this Outline a, Outline b)
        {
            // True when exactly one side is null. When both are non-null, it is true if either
            // corner differs beyond IsAlmostEqualTo's tolerance. Two nulls count as unchanged.
            return a == null != (b == null)
                || (a != null
                    && (!a.MinimumPoint.IsAlmostEqualTo(b.MinimumPoint)
                        || !a.MaximumPoint.IsAlmostEqualTo(b.MaximumPoint)));
        }
    }
}
