using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalsavex.Plugin.Revit.Extensions
{
    internal static class BoundingBoxExtensions
    {
        public static Outline GetOutline(this BoundingBoxXYZ boundingBox)
        {
            // Min and Max are in the box's own coordinates; transforming them can swap components
            // under rotation or mirroring, hence the per-axis min/max below.
            Transform t = boundingBox.Transform;

            XYZ baseP0 = t.OfPoint(boundingBox.Min);
            XYZ baseP1 = t.OfPoint(boundingBox.Max);

            // Only the two corners are transformed, so a rotated box yields the outline of its
            // diagonal, not of all eight corners.
            XYZ minP = new XYZ(
                Math.Min(baseP0.X, baseP1.X),
                Math.Min(baseP0.Y, baseP1.Y),
                Math.Min(baseP0.Z, baseP1.Z)
            );

            XYZ maxP = new XYZ(
                Math.Max(baseP0.X, baseP1.X),
                Math.Max(baseP0.Y, baseP1.Y),
                Math.Max(baseP0.Z, baseP1.Z)
            );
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

            // Empty input gives null rather than a box with infinite bounds.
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
            // Modified when exactly one side is null, or both are present and either corner
            // differs beyond Revit's tolerance; two nulls count as unchanged.
            return a == null != (b == null)
                || (a != null
                    && (!a.MinimumPoint.IsAlmostEqualTo(b.MinimumPoint)
                        || !a.MaximumPoint.IsAlmostEqualTo(b.MaximumPoint)));
        }
    }
}
