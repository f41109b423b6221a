/*
 * Turns a list of domain curves into one Geometry2d component, with an entry for each curve whose
 * segments all convert. Each entry's key is the curve's index in the input, so skipped curves
 * leave gaps in the keys. Its frame comes from the curve's workplane, or is the identity frame
 * when there is none. The method returns null when no entry is made.
 */
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2.Geometry;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

internal static class Geometry2dComponentBuilder
{
  /// <summary>
  /// Used when a curve has no workplane: origin at zero, X axis along x and Z axis along z.
  /// </summary>
  private static readonly Zalsavex.Data.Geometry.V1.CoordinateSystem3 identityFrame = new()
  {
    Origin = new Zalsavex.Data.Geometry.V1.Point3
    {
      X = 0,
      Y = 0,
      Z = 0
    },
    XAxis = new Zalsavex.Data.Geometry.V1.UnitVector3
    {
      X = 1,
      Y = 0,
      Z = 0
    },
    ZAxis = new Zalsavex.Data.Geometry.V1.UnitVector3
    {
      X = 0,
      Y = 0,
      Z = 1
    }
  };

  internal static Component? BuildComponent(IReadOnlyList<DomainCurve> curves)
  {
    var geometry2d = new Geometry2d();
    // Increases only when an entry is added, so if curves 0 and 2 convert and curve 1 does not,
    // they get keys "0" and "2" with priorities 100 and 101.
    var priority = (uint)100;

    for (var i = 0; i < curves.Count; i++)
    {
      var curve = curves[i];
      var curves2d = ToCurve2List(curve);
      if (curves2d != null)
      {
        AddEntry(geometry2d, i.ToString(), curves2d, curve.Workplane, ref priority);
      }
    }

    return geometry2d.Entries.Count > 0
      ? new Component { TypeTag = ComponentTypeTags.Geometry2d, Value = geometry2d.ToByteString() }
      : null;
  }

  private static Curve2List? ToCurve2List(DomainCurve curve)
  {
    // A curve with no segments or a null segment list yields null.
    if (curve.Segments?.Count > 0)
    {
      var curve2List = new Curve2List();
      foreach (var geometry in curve.Segments)
      {
        if (!TryAddCurve(curve2List, geometry, curve.Workplane))
        {
          // One segment that fails to convert drops the whole curve, not only that segment.
          return null;
        }
      }

      return curve2List;
    }

    return null;
  }

  private static bool TryAddCurve(
    Curve2List curve2List,
    DomainCurveGeometry geometry,
    Zalsavex.Plugin.Core.Domain.Geometry.DomainWorkplane workplane)
  {
    if (geometry == null)
    {
      return false;
    }

    // A null result from the converter means that the segment cannot be expressed as a 2D curve
    // here.
    var curve = CurveToModelGeometryConverter.ToGeometryCurve2(geometry, workplane);
    if (curve == null)
    {
      return false;
    }

    curve2List.Curves.Add(curve);
    return true;
  }

  private static void AddEntry(
    Geometry2d geometry2d,
    string key,
    Curve2List curves,
    Zalsavex.Plugin.Core.Domain.Geometry.DomainWorkplane? workplane,
    ref uint priority)
  {
    // The workplane's own coordinate system places the curves, so they are written in its local
    // frame.
    var frame = workplane != null
      ? Curve2SketchPlanePlacement.ToCoordinateSystem3Component(workplane).CoordinateSystem
      : identityFrame;

    geometry2d.Entries.Add(key, new Geometry2dEntry
    {
      Type = Geometry2dEntryType.Model,
      Priority = priority++,
      Status = Geometry2dEntryStatus.Succeeded,
      Frame = frame
      ,
      Curves = curves
    });
  }
}
