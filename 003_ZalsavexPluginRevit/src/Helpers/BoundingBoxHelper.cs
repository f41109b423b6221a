/*
 * Computes one axis-aligned box that encloses the elements visible in a view which pass a caller's
 * filter. It collects the view's elements, takes each one's view-specific bounding box, and folds
 * the boxes together with a component-wise min/max merge. It returns null when no matching element
 * yields a box.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;

namespace Zalsavex.Plugin.Revit.Helpers
{
    /// <summary>
    /// Helper class for computing the bounding box of the Revit document
    /// </summary>
    public static class BoundingBoxHelper
    {
        /// <summary>
        /// Computes the bounding box of the Revit document by going through elements that pass the element filter.
        /// </summary>
        /// <param name="document"></param>
        /// <param name="view"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public static BoundingBoxXYZ? ComputeDocumentBoundingBox(Document document, View view, ElementFilter filter)
        {
            document.ThrowIfNull();
            view.ThrowIfNull();
            filter.ThrowIfNull();

            BoundingBoxXYZ? boundingBox = null;
            // Scoping the collector to the view's id limits it to elements visible there. The
            // caller's filter is then applied in memory through PassesFilter, lazily as the loop
            // runs.
            var elements = new FilteredElementCollector(document, view.Id).ToElements()
                .Where(el => filter.PassesFilter(el));
            foreach (var element in elements)
            {
                var boundingBox2 = element.get_BoundingBox(view);
                // The first non-null box seeds the accumulator. If an element has no box in this
                // view, the accumulator stays null until a later element supplies one.
                if (boundingBox == null)
                {
                    boundingBox = boundingBox2;
                }
                else if (boundingBox2 != null)
                {
                    boundingBox = MergeBoundingBoxXyz(boundingBox, boundingBox2);
                }
            }

            return boundingBox;
        }

        private static BoundingBoxXYZ MergeBoundingBoxXyz(
            BoundingBoxXYZ boundingBox1,
            BoundingBoxXYZ boundingBox2)
        {
            // Each corner takes the extreme of the two boxes per axis. For example, Min (0,2,1)
            // and (1,-1,3) merge to (0,-1,1).
            return new BoundingBoxXYZ()
            {
                Min = new XYZ(
                    Math.Min(boundingBox1.Min.X, boundingBox2.Min.X),
                    Math.Min(boundingBox1.Min.Y, boundingBox2.Min.Y),
                    Math.Min(boundingBox1.Min.Z, boundingBox2.Min.Z)),
                Max = new XYZ(
                    Math.Max(boundingBox1.Max.X, boundingBox2.Max.X),
                    Math.Max(boundingBox1.Max.Y, boundingBox2.Max.Y),
                    Math.Max(boundingBox1.Max.Z, boundingBox2.Max.Z))
            };
        }
    }
}
