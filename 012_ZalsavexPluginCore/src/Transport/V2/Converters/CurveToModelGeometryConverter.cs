/*
 * Wraps the shared DomainCurveToCurve2Geometry and Curve2SketchPlanePlacement helpers for
 * model-level output. A single-segment curve becomes serialized Model.V1.Curve2 bytes, and its
 * workplane becomes a CoordinateSystem3 component.
 */
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Google.Protobuf;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

public static class CurveToModelGeometryConverter
{
    public static byte[] ToCurve2Component(DomainCurve curve)
    {
        // A null curve, null segments, and any count other than exactly one segment all return
        // null.
        if (curve?.Segments is not { Count: 1 })
        {
            return null;
        }

        var curve2 = Geometry.DomainCurveToCurve2Geometry.ToCurve2(curve.Segments[0], curve.Workplane);
        // A null from the geometry conversion, such as an arc whose normal is off the workplane,
        // is passed on as null rather than as an empty message.
        return curve2 is null
            ? null
            : new Zalsavex.Data.Model.V1.Curve2 { Curve = curve2 }.ToByteString().ToByteArray();
    }

    public static Zalsavex.Data.Model.V1.CoordinateSystem3 ToCoordinateSystem3Component(DomainCurve curve)
    {
        return curve?.Workplane is null
            ? null
            : Geometry.Curve2SketchPlanePlacement.ToCoordinateSystem3Component(curve.Workplane);
    }

    internal static Zalsavex.Data.Geometry.V1.Curve2 ToGeometryCurve2(DomainCurveGeometry geometry, Domain.Geometry.DomainWorkplane workplane = null)
    {
        return Geometry.DomainCurveToCurve2Geometry.ToCurve2(geometry, workplane);
    }
}
