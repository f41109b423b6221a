/*
 * Extension helpers for Revit geometry cover tolerance-based point equality, two-corner rectangle
 * tests against an Outline, and flat double-array round trips for XYZ, BoundingBoxUV and
 * Transform. They also compute a bounding box over an element's geometry, lazily:
 * ComputeBoundingBox hands FromPoints an iterator from EnumerateFamilyPoints. That iterator walks
 * nested geometry instances with an explicit stack, and for each solid asks EnumerateSolidPoints
 * for the eight corners of the box that TryGetFamilyBox returns. A solid whose transform or box
 * fails is skipped rather than aborting the whole computation.
 */
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Extensions
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using Core;
    using System.Linq;
    using System.Windows;

    internal static class GeometryExtensions
    {
        /// <summary>
        /// Each coordinate must match within 1e-10 on its own, and both points must be non-null.
        /// </summary>
        public static bool IsEqualTo(this XYZ source, XYZ target)
        {
            source.ThrowIfNull();
            target.ThrowIfNull();

            return source.X.IsEqualTo(target.X, 1e-10)
                   && source.Y.IsEqualTo(target.Y, 1e-10)
                   && source.Z.IsEqualTo(target.Z, 1e-10);
        }

        /// <summary>
        /// Only two corners are tested, both at Z = 0: (X, Y) and (X + Width, Y - Height), so the
        /// rectangle extends downward from Y. For example, X=0, Y=10, W=5, H=4 tests (0,10,0) and
        /// (5,6,0), and both must be contained within 1e-10.
        /// </summary>
        public static bool IsRectangleInside(this Outline outline, Rect rectangle)
        {
            outline.ThrowIfNull();

            return outline.Contains(new XYZ(rectangle.X, rectangle.Y, 0), 1e-10)
                   && outline.Contains(new XYZ(rectangle.X + rectangle.Width, rectangle.Y - rectangle.Height, 0), 1e-10);
        }

        /// <summary>
        /// True only when neither tested corner is contained, so a rectangle with exactly one
        /// corner inside counts as neither inside nor outside.
        /// </summary>
        public static bool IsRectangleOutside(this Outline outline, Rect rectangle)
        {
            outline.ThrowIfNull();

            return !outline.Contains(new XYZ(rectangle.X, rectangle.Y, 0), 1e-10)
                   && !outline.Contains(new XYZ(rectangle.X + rectangle.Width, rectangle.Y - rectangle.Height, 0), 1e-10);
        }

        /// <summary>
        /// Same two-corner test as the Rect overload, with the rectangle given as separate numbers.
        /// </summary>
        public static bool IsRectangleInside(this Outline outline, double x, double y, double width, double height)
        {
            outline.ThrowIfNull();

            return outline.Contains(new XYZ(x, y, 0), 1e-10)
                   && outline.Contains(new XYZ(x + width, y - height, 0), 1e-10);
        }

        public static bool IsRectangleOutside(this Outline outline, double x, double y, double width, double height)
        {
            outline.ThrowIfNull();

            return !outline.Contains(new XYZ(x, y, 0), 1e-10)
                   && !outline.Contains(new XYZ(x + width, y - height, 0), 1e-10);
        }

        /// <summary>
        /// Reads the first three elements as X, Y, Z, so a shorter array throws
        /// IndexOutOfRangeException and extra elements are ignored.
        /// </summary>
        public static XYZ ToXYZ(this double[] array)
        {
            array.ThrowIfNull();

            return new XYZ(array[0], array[1], array[2]);
        }

        public static double[] ToArray(this XYZ xyz)
        {
            xyz.ThrowIfNull();

            return new double[] { xyz.X, xyz.Y, xyz.Z };
        }

        /// <summary>
        /// The layout is [Min.U, Min.V, Max.U, Max.V], the order ToOutline reads back.
        /// </summary>
        public static double[] ToArray(this BoundingBoxUV outline)
        {
            outline.ThrowIfNull();

            return new double[] { outline.Min.U, outline.Min.V, outline.Max.U, outline.Max.V };
        }

        /// <summary>
        /// Produces twelve values: BasisX, BasisY, BasisZ, then Origin, each as X, Y, Z.
        /// ToTransform expects exactly this order.
        /// </summary>
        public static double[] ToArray(this Transform transform)
        {
            transform.ThrowIfNull();

            return new double[]
            {
                transform.BasisX.X,
                transform.BasisX.Y,
                transform.BasisX.Z,
                transform.BasisY.X,
                transform.BasisY.Y,
                transform.BasisY.Z,
                transform.BasisZ.X,
                transform.BasisZ.Y,
                transform.BasisZ.Z,
                transform.Origin.X,
                transform.Origin.Y,
                transform.Origin.Z
            };
        }

        /// <summary>
        /// Starts from an identity transform and overwrites all three basis vectors and the origin,
        /// so the result depends only on array[0..11]. Fewer than 12 elements throws.
        /// </summary>
        public static Transform ToTransform(this double[] array)
        {
            array.ThrowIfNull();

            var t = Transform.Identity;
            t.BasisX = new XYZ(array[0], array[1], array[2]);
            t.BasisY = new XYZ(array[3], array[4], array[5]);
            t.BasisZ = new XYZ(array[6], array[7], array[8]);
            t.Origin = new XYZ(array[9], array[10], array[11]);

            return t;
        }

        public static BoundingBoxUV ToOutline(this double[] array)
        {
            array.ThrowIfNull();

            return new BoundingBoxUV(array[0], array[1], array[2], array[3]);
        }

        /// <summary>
        /// Points are produced lazily, so the geometry is traversed while FromPoints consumes them.
        /// </summary>
        public static BoundingBoxXYZ ComputeBoundingBox(this GeometryElement geometry)
        {
            geometry.ThrowIfNull();

            return BoundingBoxExtensions.FromPoints(EnumerateFamilyPoints(geometry));
        }

        private static IEnumerable<XYZ> EnumerateFamilyPoints(GeometryElement geometry)
        {
            // Each entry carries the transform mapping the object into the family frame, plus a
            // flag saying whether it came straight from the top-level geometry.
            var geometryStack = new Stack<(GeometryObject Object, Transform ToFamily, bool FromFamily)>();
            foreach (var g in geometry)
                geometryStack.Push((g, Transform.Identity, true));

            while (geometryStack.Count > 0)
            {
                var (current, toFamily, fromFamily) = geometryStack.Pop();

                switch (current)
                {
                    // Solids with zero volume or no edges are skipped, and other geometry kinds,
                    // such as curves, fall through the switch without adding points.
                    case Solid solid when solid.Volume > 0 && !solid.Edges.IsEmpty:
                        foreach (var point in EnumerateSolidPoints(solid, toFamily))
                            yield return point;

                        break;
                    case Mesh mesh:
                        foreach (var point in mesh.Vertices)
                            yield return toFamily.OfPoint(point);

                        break;
                    case GeometryInstance instance:
                        // Children of a top-level instance keep symbol coordinates (identity).
                        // Deeper levels compose the parent transform with the instance's own, so
                        // an instance B nested in a top-level instance gives its children Identity
                        // × B.Transform = B.Transform.
                        var childTransform = fromFamily ? Transform.Identity : toFamily.Multiply(instance.Transform);
                        var symbolGeometry = instance.GetSymbolGeometry();
                        // GetSymbolGeometry can return null, and such instances contribute
                        // nothing.
                        if (symbolGeometry != null)
                        {
                            foreach (var nested in symbolGeometry)
                                geometryStack.Push((nested, childTransform, false));
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Emits the eight corners of the solid's box in the family frame instead of its actual
        /// vertices.
        /// </summary>
        private static IEnumerable<XYZ> EnumerateSolidPoints(Solid solid, Transform toFamily)
        {
            var solidBox = TryGetFamilyBox(solid, toFamily);
            if (solidBox == null)
                yield break;

            // The box corners are local to the box's own Transform, so each corner is mapped
            // through it. A null transform is treated as identity.
            var boxTransform = solidBox.Transform ?? Transform.Identity;
            var min = solidBox.Min;
            var max = solidBox.Max;

            yield return boxTransform.OfPoint(min);
            yield return boxTransform.OfPoint(new XYZ(max.X, min.Y, min.Z));
            yield return boxTransform.OfPoint(new XYZ(min.X, max.Y, min.Z));
            yield return boxTransform.OfPoint(new XYZ(max.X, max.Y, min.Z));
            yield return boxTransform.OfPoint(new XYZ(min.X, min.Y, max.Z));
            yield return boxTransform.OfPoint(new XYZ(max.X, min.Y, max.Z));
            yield return boxTransform.OfPoint(new XYZ(min.X, max.Y, max.Z));
            yield return boxTransform.OfPoint(max);
        }

        private static BoundingBoxXYZ TryGetFamilyBox(Solid solid, Transform toFamily)
        {
            try
            {
                // Skips CreateTransformed when no transform is needed. Any exception while
                // transforming or boxing yields null, which drops this solid from the result.
                var transformed = toFamily.IsIdentity ? solid : SolidUtils.CreateTransformed(solid, toFamily);
                return transformed.GetBoundingBox();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
