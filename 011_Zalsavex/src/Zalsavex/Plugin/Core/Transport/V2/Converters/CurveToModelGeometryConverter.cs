/*
 * Serializes a single-segment curve into Model Curve2 component bytes and derives its sketch-plane
 * CoordinateSystem3 from the curve's workplane; the segment geometry itself is produced by
 * DomainCurveToCurve2Geometry.
 */
using Google.Protobuf;
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Domain.Geometry;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2.Geometry;
using Curve2 = Zalsavex.Data.Geometry.V1.Curve2;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters
{
    /// <summary>
    /// Converts curve domain types to Zalsavex Model data component bytes.
    /// Handles single simple curve -> Curve2 component.
    /// </summary>
    public static class CurveToModelGeometryConverter
    {
        public static byte[] ToCurve2Component(DomainCurve curve)
        {
            // With null Segments the Count comparison is null, so zero, several or missing
            // segments all return null.
            if (curve == null || curve.Segments?.Count != 1)
                return null;

            var curve2 = DomainCurveToCurve2Geometry.ToCurve2(curve.Segments[0], curve.Workplane);
            // The geometry Curve2 is wrapped in the Model Curve2 message before serializing; a
            // null geometry result returns null rather than empty bytes.
            return curve2 == null ? null : new Zalsavex.Data.Model.V1.Curve2 { Curve = curve2 }.ToByteString().ToByteArray();
        }

        public static CoordinateSystem3 ToCoordinateSystem3Component(DomainCurve curve)
        {
            // A curve without a workplane yields no coordinate system.
            return curve?.Workplane == null
                ? null
                : Curve2SketchPlanePlacement.ToCoordinateSystem3Component(curve.Workplane);
        }

        /// <summary>
        /// Exposes the geometry-level Curve2 without the Model wrapper; the workplane defaults to
        /// null.
        /// </summary>
        internal static Curve2 ToGeometryCurve2(
            DomainCurveGeometry geometry,
            DomainWorkplane workplane = null)
        {
            return DomainCurveToCurve2Geometry.ToCurve2(geometry, workplane);
        }
    }
}
