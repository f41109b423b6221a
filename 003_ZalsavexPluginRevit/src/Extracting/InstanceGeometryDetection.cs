/*
 * Decides whether a Revit family instance carries geometry of its own rather than reusing its
 * family symbol's geometry. It reduces the instance's geometry and the symbol's geometry, both
 * fetched through the shared GeometryElementCache, to summaries of counts and totals, then
 * compares the two. An instance whose top-level geometry holds only nested geometry instances is
 * treated as using symbol geometry. Otherwise, any difference between the two summaries counts as
 * instance geometry. The overload that takes a logger first resolves the real symbol, falling back
 * to the instance's own Symbol, and then delegates to the main check.
 */
using Autodesk.Revit.DB;

namespace Zalsavex.Plugin.Revit.Extracting;

using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Models;

internal static class InstanceGeometryDetection
{
    internal static bool UsesInstanceGeometry(
        FamilyInstance familyInstance,
        FamilySymbol realSymbol,
        GeometryElementCache geometryCache)
    {
        // A null geometry from the cache leaves nothing to compare, so the instance is reported as
        // not using instance geometry.
        var instanceGeometryElement = geometryCache.GeometryElement(familyInstance);
        if (instanceGeometryElement is null)
        {
            return false;
        }

        var instanceSummury = CollectFamilyGeometrySummaryData(instanceGeometryElement);
        // Geometry made solely of GeometryInstance objects is taken to be plain symbol geometry.
        // Those nested instances are only counted and never opened, so their contents never reach
        // the comparison.
        if (instanceSummury.OnlyContainsGeometryInstance())
        {
            return false;
        }

        // If the geometry of the instance is different from the geometry of its family symbol,
        // then the instance uses instance geometry.
        var symbolGeometryElement = geometryCache.GeometryElement(realSymbol);
        // A symbol with no geometry gives false, not true. Otherwise any field that differs in
        // Equal, for example 3 solids against 2, gives true.
        return symbolGeometryElement is not null && !instanceSummury.Equal(
            CollectFamilyGeometrySummaryData(symbolGeometryElement));
    }

    internal static bool UsesInstanceGeometry(
        FamilyInstance familyInstance,
        GeometryElementCache geometryCache, 
        ILogger logger)
    {
        // The symbol id comes from GetRealSymbolId. If the document holds no element for it, or
        // the element is not a FamilySymbol, the instance's Symbol property is used instead.
        var symbolId = familyInstance.GetRealSymbolId(geometryCache, logger);
        var realSymbol = familyInstance.Document.GetElement(symbolId) as FamilySymbol
                         ?? familyInstance.Symbol;
        return UsesInstanceGeometry(familyInstance, realSymbol, geometryCache);
    }

    /// <summary>
    /// Walks one level of geometry objects and recurses only into nested GeometryElement objects.
    /// Object kinds not matched by the switch, such as Arc or Line being caught by Curve, fall to
    /// the first matching case, and unlisted kinds add nothing.
    /// </summary>
    private static FamilyGeometrySummaryData CollectFamilyGeometrySummaryData(GeometryElement geometryElement)
    {
        var familyGeometrySummaryData = new FamilyGeometrySummaryData();

        foreach (var geometryObject in geometryElement)
        {
            switch (geometryObject)
            {
                case Curve curve:
                    // Curve length is added to the total, so two curves of length 2.0 and 3.0 give
                    // CurveCount 2 and CurveLengthTotal 5.0.
                    familyGeometrySummaryData.CurveCount++;
                    familyGeometrySummaryData.CurveLengthTotal += curve.Length;
                    break;
                
                case Edge:
                    familyGeometrySummaryData.EdgeCount++;
                    break;
                
                case Face face:
                    familyGeometrySummaryData.FaceCount++;
                    familyGeometrySummaryData.FaceAreaTotal += face.Area;
                    break;
                
                // Only the count is recorded; the symbol geometry inside the instance is not
                // expanded.
                case GeometryInstance:
                    familyGeometrySummaryData.GeometryInstanceCount++;
                    break;
                
                // A nested GeometryElement's totals are merged into this summary, so the same
                // objects split across different nesting still produce the same summary.
                case GeometryElement ge:
                    familyGeometrySummaryData.Add(CollectFamilyGeometrySummaryData(ge));
                    break;
                
                case Mesh mesh:
                    familyGeometrySummaryData.MeshCount++;
                    familyGeometrySummaryData.MeshTriangleCountTotal += mesh.NumTriangles;
                    break;
                
                case Point:
                    familyGeometrySummaryData.PointCount++;
                    break;
                
                case PolyLine polyLine:
                    familyGeometrySummaryData.PolylineCount++;
                    familyGeometrySummaryData.PolylineCoordinateCountTotal += polyLine.NumberOfCoordinates;
                    break;
                
                case Profile:
                    familyGeometrySummaryData.ProfileCount++;
                    break;
                
                // A solid adds its volume, its surface area, and its face and edge counts, so a
                // box adds 1 solid, 6 faces and 12 edges.
                case Solid solid:
                    familyGeometrySummaryData.SolidCount++;
                    familyGeometrySummaryData.SolidVolumeTotal += solid.Volume;
                    familyGeometrySummaryData.SolidSurfaceAreaTotal += solid.SurfaceArea;
                    familyGeometrySummaryData.SolidFaceCountTotal += solid.Faces.Size;
                    familyGeometrySummaryData.SolidEdgeCountTotal += solid.Edges.Size;
                    break;
            }
        }

        return familyGeometrySummaryData;
    }

    /// <summary>
    /// Holds a fingerprint of a geometry tree: integer counts plus double totals of length, area
    /// and volume, built by CollectFamilyGeometrySummaryData and merged with Add.
    /// </summary>
    private sealed class FamilyGeometrySummaryData
    {
        public int CurveCount { get; set; }
        public double CurveLengthTotal { get; set; }
        public int EdgeCount { get; set; }
        public int FaceCount { get; set; }
        public double FaceAreaTotal { get; set; }
        public int MeshCount { get; set; }
        public int MeshTriangleCountTotal { get; set; }
        public int PointCount { get; set; }
        public int PolylineCount { get; set; }
        public int PolylineCoordinateCountTotal { get; set; }
        public int ProfileCount { get; set; } 
        public int SolidCount { get; set; }
        public double SolidVolumeTotal { get; set; }
        public double SolidSurfaceAreaTotal { get; set; }
        public int SolidFaceCountTotal { get; set; }
        public int SolidEdgeCountTotal { get; set; }
        public int GeometryInstanceCount { get; set; }

        /// <summary>
        /// Sums every field, GeometryInstanceCount included, so recursive calls can fold a child's
        /// summary into its parent.
        /// </summary>
        public void Add(FamilyGeometrySummaryData other)
        {
            CurveCount += other.CurveCount;
            CurveLengthTotal += other.CurveLengthTotal;
            EdgeCount += other.EdgeCount;
            FaceCount += other.FaceCount;
            FaceAreaTotal += other.FaceAreaTotal;
            MeshCount += other.MeshCount;
            MeshTriangleCountTotal += other.MeshTriangleCountTotal;
            PointCount += other.PointCount;
            PolylineCount += other.PolylineCount;
            PolylineCoordinateCountTotal += other.PolylineCoordinateCountTotal;
            ProfileCount += other.ProfileCount;
            SolidCount += other.SolidCount;
            SolidVolumeTotal += other.SolidVolumeTotal;
            SolidSurfaceAreaTotal += other.SolidSurfaceAreaTotal;
            SolidFaceCountTotal += other.SolidFaceCountTotal;
            SolidEdgeCountTotal += other.SolidEdgeCountTotal;
            GeometryInstanceCount += other.GeometryInstanceCount;
        }

        /// <summary>
        /// Integer counts must match exactly, while length, area and volume totals are compared
        /// with AlmostEquals. GeometryInstanceCount is not compared, so two summaries that differ
        /// only in nested instances count as equal.
        /// </summary>
        public bool Equal(FamilyGeometrySummaryData other)
        {
            return CurveCount == other.CurveCount &&
                   CurveLengthTotal.AlmostEquals(other.CurveLengthTotal) &&
                   EdgeCount == other.EdgeCount &&
                   FaceCount == other.FaceCount &&
                   FaceAreaTotal.AlmostEquals(other.FaceAreaTotal) &&
                   MeshCount == other.MeshCount &&
                   MeshTriangleCountTotal == other.MeshTriangleCountTotal &&
                   PointCount == other.PointCount &&
                   PolylineCount == other.PolylineCount &&
                   PolylineCoordinateCountTotal == other.PolylineCoordinateCountTotal &&
                   ProfileCount == other.ProfileCount &&
                   SolidCount == other.SolidCount &&
                   SolidVolumeTotal.AlmostEquals(other.SolidVolumeTotal) &&
                   SolidSurfaceAreaTotal.AlmostEquals(other.SolidSurfaceAreaTotal) &&
                   SolidFaceCountTotal == other.SolidFaceCountTotal &&
                   SolidEdgeCountTotal == other.SolidEdgeCountTotal;
        }

        /// <summary>
        /// True only when at least one geometry instance was seen and every other count is zero. An
        /// empty summary returns false.
        /// </summary>
        public bool OnlyContainsGeometryInstance()
        {
            return GeometryInstanceCount > 0 &&
                   CurveCount == 0 &&
                   EdgeCount == 0 &&
                   FaceCount == 0 &&
                   MeshCount == 0 &&
                   PointCount == 0 &&
                   PolylineCount == 0 &&
                   ProfileCount == 0 &&
                   SolidCount == 0;
        }
    }
}
