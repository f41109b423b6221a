/*
 * Static helpers that turn Revit planar faces, curves and vectors into domain planes, points and
 * axes for reference-geometry export. Points are multiplied by the caller's scale, while axes are
 * only normalized, so the same scale value must be used for every entry in a set. GetFaceSignature
 * gives a coarse key for matching faces, and NameByVerticalNormal gives a label for naming them.
 * The curve helpers return unit tangents with fixed fallback directions, so callers never receive
 * a zero vector.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Domain.Data.Reference;
using Zalsavex.Plugin.Core.Domain.Geometry;
using Zalsavex.Plugin.Core.Models.Domain;
using System;

namespace Zalsavex.Plugin.Revit.Conversions.Exporters {
  internal static class RevitReferenceGeometryHelpers {
    public const int SemanticPriority = 100;
    public const double MinExtent = 1e-6;
    /// <summary>
    /// NameByVerticalNormal compares dot products with +Z and -Z against this value; for a unit
    /// normal, 0.85 accepts normals within about 32 degrees of straight up or straight down.
    /// </summary>
    public const double NormalMatchTolerance = 0.85;
    /// <summary>
    /// This is the grid step, in scaled units, used to quantize centroids: a scaled coordinate of
    /// 1.23456 becomes 1234.56 and rounds to the key 1235.
    /// </summary>
    public const double CentroidQuantizationMeters = 1e-3;

    /// <summary>
    /// Evaluates the face at the midpoint of its UV bounding box. This is the centre of the
    /// parameter range, not an area centroid, so it is only a representative point on
    /// non-rectangular faces.
    /// </summary>
    public static XYZ GetFaceCentroid (PlanarFace face) {
      var bbox = face.GetBoundingBox();
      var centerUv = new UV((bbox.Min.U + bbox.Max.U) * 0.5, (bbox.Min.V + bbox.Max.V) * 0.5);
      return face.Evaluate(centerUv);
    }

    /// <summary>
    /// Two faces share a key when their normal components have the same signs and their scaled
    /// centroids round to the same 1e-3 cell. A normal component as small as 1e-12 still counts as
    /// +1, so normals close to an axis can produce different sign triples.
    /// </summary>
    public static (int nxSign, int nySign, int nzSign, long cqx, long cqy, long cqz) GetFaceSignature (PlanarFace face, double scale) {
      var normal = face.FaceNormal;
      var centroid = GetFaceCentroid(face);

      // Drop magnitudes because equivalent endpoint-backed and geometry-backed faces can differ by numeric scale.
      return (
        Math.Sign(normal.X),
        Math.Sign(normal.Y),
        Math.Sign(normal.Z),
        (long)Math.Round(centroid.X * scale / CentroidQuantizationMeters),
        (long)Math.Round(centroid.Y * scale / CentroidQuantizationMeters),
        (long)Math.Round(centroid.Z * scale / CentroidQuantizationMeters));
    }

    public static DomainReferenceGeometryEntry CreatePlaneEntry (uint id, string name, int priority, PlanarFace face, double scale) =>
      CreatePlaneEntry(id, name, priority, GetFaceCentroid(face), face.FaceNormal, scale);

    public static DomainReferenceGeometryEntry CreatePlaneEntry (uint id, string name, int priority, XYZ origin, XYZ normal, double scale) =>
      new DomainReferenceGeometryEntry {
        Id = id,
        Name = name,
        Priority = priority,
        Plane = new DomainPlane {
          Origin = ToDomainPoint(origin, scale),
          Normal = ToDomainAxis(normal)
        }
      };

    public static DomainPoint3D ToDomainPoint (XYZ point, double scale) =>
      new DomainPoint3D(point.X * scale, point.Y * scale, point.Z * scale);

    public static DomainPoint3D ToDomainPoint (XYZ point, double scale, Transform toLocal) =>
      ToDomainPoint(toLocal?.OfPoint(point) ?? point, scale);

    /// <summary>
    /// Transforms the direction without translation and normalizes it. If the transform collapses
    /// it to zero length, the untransformed axis is kept as given, without normalization.
    /// </summary>
    public static DomainPoint3D ToDomainAxis (XYZ axis, Transform toLocal = null) {
      var localAxis = toLocal?.OfVector(axis) ?? axis;
      if (localAxis.IsZeroLength())
        localAxis = axis;
      else
        localAxis = localAxis.Normalize();
      return new DomainPoint3D(localAxis.X, localAxis.Y, localAxis.Z);
    }

    public static (XYZ origin, XYZ tangentAtZero, XYZ tangentAtOne, XYZ tangentAtHalf) GetCurveFrame (Curve curve) {
      var origin = curve.Evaluate(0.5, normalized: true);
      var tangentAtZero = GetCurveTangentAt(curve, 0);
      var tangentAtOne = GetCurveTangentAt(curve, 1);
      var tangentAtHalf = GetCurveTangentAt(curve, 0.5);
      return (origin, tangentAtZero, tangentAtOne, tangentAtHalf);
    }

    /// <summary>
    /// Returns "top" or "bottom" for near-vertical normals; every other face gets a name built from
    /// the fallback id.
    /// </summary>
    public static string NameByVerticalNormal (XYZ normal, uint fallbackFaceId) {
      if (normal.DotProduct(XYZ.BasisZ) >= NormalMatchTolerance)
        return "top";
      if (normal.DotProduct(XYZ.BasisZ.Negate()) >= NormalMatchTolerance)
        return "bottom";
      return $"face_{fallbackFaceId}";
    }

    /// <summary>
    /// BasisX of ComputeDerivatives is the first derivative at the normalized parameter (0 is the
    /// start, 1 the end). A zero derivative falls back to +X so that Normalize is never called on a
    /// zero vector.
    /// </summary>
    public static XYZ GetCurveTangentAt (Curve curve, double normalizedParameter) {
      var tangent = curve.ComputeDerivatives(normalizedParameter, normalized: true).BasisX;
      if (!tangent.IsZeroLength())
        return tangent.Normalize();

      return XYZ.BasisX;
    }

    /// <summary>
    /// Z × tangent gives a horizontal perpendicular, for example tangent (1,0,0) yields (0,1,0). A
    /// vertical tangent (0,0,1) makes that product zero, so X × tangent is used instead and yields
    /// (0,-1,0). Only a zero-length tangent reaches the +Y fallback.
    /// </summary>
    public static XYZ BuildHorizontalSideAxis (XYZ tangent) {
      var axis = XYZ.BasisZ.CrossProduct(tangent);
      if (axis.IsZeroLength())
        axis = XYZ.BasisX.CrossProduct(tangent);
      if (!axis.IsZeroLength())
        return axis.Normalize();
      return XYZ.BasisY;
    }
  }
}
