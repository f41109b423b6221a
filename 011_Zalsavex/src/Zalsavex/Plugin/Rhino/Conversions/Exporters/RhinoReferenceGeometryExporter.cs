/*
 * Converts Rhino geometry into a DomainReferenceGeometry: a list of plane and cylinder entries,
 * each with an id, in domain units (model coordinates times scale), sorted by id. Export first
 * checks for a single planar surface, and if it finds one it returns only one plane entry with id
 * 10. Otherwise it collects per-face planes and cylinders (ids from 100 upward), a whole-object
 * cylinder (ids 11–13) when no face entries exist, and aligned-box entries from
 * ReferenceGeometryFactory built on the accurate bounding box. It then drops any other plane that
 * is coplanar with a box plane (ids 1–6). Face ids are made repeatable by sorting faces on a
 * quantized normal-sign and centroid signature before numbering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core.Domain.Data.Reference;
using Zalsavex.Plugin.Core.Domain.Geometry;
using Zalsavex.Plugin.Core.Models.Domain;
using Rhino.Geometry;

namespace Zalsavex.Plugin.Rhino.Conversions.Exporters
{
   public static class RhinoReferenceGeometryExporter
   {
      /// <summary>
      /// Grid step, in domain units, for rounding face centroids in the sort signature; 0.0123
      /// after scaling becomes round(12.3) = 12.
      /// </summary>
      private const double CentroidQuantizationMeters = 0.001;
      /// <summary>
      /// Largest distance along the normal, in domain units, at which two parallel planes still
      /// count as coplanar.
      /// </summary>
      private const double CoplanarDistanceMeters = 0.001;
      /// <summary>
      /// Threshold on the absolute dot product of unit normals, about 2.56 degrees; because the
      /// absolute value is used, opposite normals also count as parallel.
      /// </summary>
      private const double ParallelDotTolerance = 0.999;

      /// <summary>
      /// 將 Rhino geometry 轉換為正規化的 DomainReferenceGeometry 語意快照。
      /// 單一平面曲面只輸出一個平面特徵，其餘幾何輸出面、圓柱與軸對齊盒特徵。
      /// </summary>
      public static DomainReferenceGeometry Export(GeometryBase geometry, double scale)
      {
         // A missing geometry or a non-positive scale yields null rather than an empty snapshot.
         if (geometry == null || scale <= 0.0)
         {
            return null;
         }

         // Curves, points and point clouds produce no reference features at all.
         if (geometry is Curve || geometry is Point || geometry is PointCloud)
         {
            return null;
         }

         var entries = new List<DomainReferenceGeometryEntry>();
         // A single planar surface short-circuits the rest: no faces, no cylinder and no box are
         // added.
         if (TryAddPlanarSurfaceOnly(geometry, scale, entries))
         {
            return new DomainReferenceGeometry
            {
               Entries = entries.OrderBy(entry => entry.Id).ToList()
            };
         }

         // Face references must be added first, because TryAddWholeObjectCylinder skips itself
         // once any id of 100 or more exists.
         TryAddFaceReferences(geometry, scale, entries);
         TryAddWholeObjectCylinder(geometry, scale, entries);

         // The accurate box is tighter than a control-point box, so the box planes sit on the real
         // extents.
         var boundingBox = geometry.GetBoundingBox(accurate: true);
         if (boundingBox.IsValid)
         {
            entries.AddRange(ReferenceGeometryFactory.CreateAlignedBox(
               ToDomainPoint(boundingBox.Min, scale),
               ToDomainPoint(boundingBox.Max, scale)));
         }

         // Has to run after the box entries are added; before that, no planes with ids 1–6 exist
         // and nothing would be removed.
         RemovePlanesRedundantWithAlignedBox(entries);

         // Empty only when no other entry was found and the bounding box was invalid.
         return entries.Count == 0
            ? null
            : new DomainReferenceGeometry { Entries = entries.OrderBy(entry => entry.Id).ToList() };
      }

      /// <summary>
      /// 僅由邊界框輸出軸對齊盒特徵。
      /// </summary>
      public static DomainReferenceGeometry ExportFromBoundingBox(BoundingBox boundingBox, double scale)
      {
         if (!boundingBox.IsValid || scale <= 0)
         {
            return null;
         }

         var entries = new List<DomainReferenceGeometryEntry>(
            ReferenceGeometryFactory.CreateAlignedBox(
               ToDomainPoint(boundingBox.Min, scale),
               ToDomainPoint(boundingBox.Max, scale)));

         return entries.Count == 0
            ? null
            : new DomainReferenceGeometry { Entries = entries.OrderBy(entry => entry.Id).ToList() };
      }

      /// <summary>
      /// On success, adds exactly one plane entry with id 10, name "surface" and priority 150.
      /// </summary>
      private static bool TryAddPlanarSurfaceOnly(
         GeometryBase geometry,
         double scale,
         List<DomainReferenceGeometryEntry> entries)
      {
         if (!TryGetPlanarSurfaceCenter(geometry, out var center, out var normal))
         {
            return false;
         }

         entries.Add(CreatePlaneEntry(10, "surface", 150, center, normal, scale));
         return true;
      }

      private static void TryAddWholeObjectCylinder(
         GeometryBase geometry,
         double scale,
         List<DomainReferenceGeometryEntry> entries)
      {
         // Face entries already describe the object; a single-face Brep never gets face entries,
         // so it reaches the cylinder test.
         if (entries.Any(entry => entry.Id >= 100))
         {
            return;
         }

         if (!TryGetCylinder(geometry, out var cylinder))
         {
            return;
         }

         // The cylinder takes id 11, and its finite end planes take ids 12 and 13.
         AddCylinderEntries(entries, cylinder, 11, 12, 13, "cylinder", 150, scale);
      }

      private static void TryAddFaceReferences(
         GeometryBase geometry,
         double scale,
         List<DomainReferenceGeometryEntry> entries)
      {
         // Extrusions become Breps so their faces can be walked; any other type yields null and
         // adds nothing.
         var brep = geometry as Brep
            ?? (geometry as Extrusion)?.ToBrep();
         // Single-face Breps are handled by the planar-only path or by the whole-object cylinder.
         if (brep == null || brep.Faces.Count <= 1)
         {
            return;
         }

         // Each entry is paired with its sort signature; the Id of 0 is a placeholder until
         // numbering below.
         var faceEntries = new List<(DomainReferenceGeometryEntry Entry, (int X, int Y, int Z, long OriginX, long OriginY, long OriginZ) Signature)>();
         foreach (var face in brep.Faces)
         {
            // The planar test comes first, and continue skips the cylinder test for planar faces.
            if (face.TryGetPlane(out var plane) && plane.IsValid)
            {
               // This is the midpoint of the parameter domain, not an area centroid.
               var center = EvaluateFaceCentroid(face);
               faceEntries.Add((
                  CreatePlaneEntry(0, "face", 100, center, plane.Normal, scale),
                  GetPointNormalSignature(center, plane.Normal, scale)));
               continue;
            }

            var surface = face.UnderlyingSurface();
            if (surface != null &&
                surface.TryGetCylinder(out var cylinder) &&
                cylinder.IsValid &&
                cylinder.Radius > 0)
            {
               var surfaceCenter = EvaluateFaceCentroid(face);
               var axis = cylinder.Axis;
               // A zero-length axis cannot be unitized, so that face is skipped.
               if (axis.Unitize())
               {
                  // Face cylinders get no end planes; the signature uses the axis in place of a
                  // normal.
                  faceEntries.Add((
                     new DomainReferenceGeometryEntry
                     {
                        Id = 0,
                        Name = "face_cylinder",
                        Priority = 100,
                        Cylinder = new DomainCylinder
                        {
                           Origin = ToDomainPoint(cylinder.Center, scale),
                           Axis = new DomainPoint3D(axis.X, axis.Y, axis.Z),
                           Radius = cylinder.Radius * scale
                        }
                     },
                     GetPointNormalSignature(surfaceCenter, axis, scale)));
               }
            }
         }

         // Starting at 100 keeps face ids clear of the 1–9 range used by the box filter and of ids
         // 10–13 used for whole-object entries.
         uint nextId = 100;
         // Sorting on normal signs, then on quantized centroid, gives the same ids whatever the
         // Brep face order. For example, a face with normal (0,0,-1) sorts before one with (0,0,1)
         // when the X and Y signs are equal. Ties keep face order because OrderBy is stable.
         foreach (var face in faceEntries
                     .OrderBy(entry => entry.Signature.X)
                     .ThenBy(entry => entry.Signature.Y)
                     .ThenBy(entry => entry.Signature.Z)
                     .ThenBy(entry => entry.Signature.OriginX)
                     .ThenBy(entry => entry.Signature.OriginY)
                     .ThenBy(entry => entry.Signature.OriginZ))
         {
            var entry = face.Entry;
            entry.Id = nextId;
            // The name is rewritten to carry the id, for example face_100 or face_cylinder_101.
            entry.Name = entry.Cylinder != null ? $"face_cylinder_{nextId}" : $"face_{nextId}";
            entries.Add(entry);
            nextId++;
         }
      }

      /// <summary>
      /// 移除與 AlignedBox 六個面共平面的局部 Plane。
      /// </summary>
      private static void RemovePlanesRedundantWithAlignedBox(List<DomainReferenceGeometryEntry> entries)
      {
         // Box planes are recognised only by having a Plane and an id from 1 to 6.
         var boxFaces = entries
            .Where(entry => entry.Plane != null && entry.Id >= 1 && entry.Id <= 6)
            .ToList();
         if (boxFaces.Count == 0)
         {
            return;
         }

         // Only planes with ids outside 1–9 can be removed, such as face planes (100 and up) and
         // cylinder end planes (12, 13). For example, a face plane at z=0 with normal -Z matches a
         // box plane at z=0 with normal +Z: |dot| = 1 and the distance is 0.
         entries.RemoveAll(entry =>
            entry.Plane != null &&
            entry.Id is < 1 or > 9 &&
            boxFaces.Any(boxFace => AreCoplanar(entry.Plane, boxFace.Plane)));
      }

      private static bool AreCoplanar(DomainPlane a, DomainPlane b)
      {
         var normalA = new Vector3d(a.Normal.X, a.Normal.Y, a.Normal.Z);
         var normalB = new Vector3d(b.Normal.X, b.Normal.Y, b.Normal.Z);
         // A zero normal is never coplanar with anything.
         if (!normalA.Unitize() || !normalB.Unitize()) return false;
         if (Math.Abs(normalA * normalB) < ParallelDotTolerance) return false;

         var originA = new Point3d(a.Origin.X, a.Origin.Y, a.Origin.Z);
         var originB = new Point3d(b.Origin.X, b.Origin.Y, b.Origin.Z);
         // The offset is measured along A's normal. Origins differing by (5, 0, 0.0005) with Z
         // normals give 0.0005, which is within 0.001, so they are coplanar.
         return Math.Abs((originA - originB) * normalA) <= CoplanarDistanceMeters;
      }

      private static void AddCylinderEntries(
         List<DomainReferenceGeometryEntry> entries,
         Cylinder cylinder,
         uint cylinderId,
         uint startId,
         uint endId,
         string baseName,
         int priority,
         double scale)
      {
         var axis = cylinder.Axis;
         // With an invalid axis or radius, nothing is added, not even the cylinder entry.
         if (!axis.Unitize() || cylinder.Radius <= 0)
         {
            return;
         }

         var center = cylinder.Center;
         entries.Add(new DomainReferenceGeometryEntry
         {
            Id = cylinderId,
            Name = baseName,
            Priority = priority,
            Cylinder = new DomainCylinder
            {
               Origin = ToDomainPoint(center, scale),
               Axis = new DomainPoint3D(axis.X, axis.Y, axis.Z),
               Radius = cylinder.Radius * scale
            }
         });

         // An infinite cylinder keeps only its axis entry, with no end planes.
         if (!cylinder.IsFinite)
         {
            return;
         }

         // Heights are offsets along the unit axis from the center; with center (0,0,0), axis Z
         // and heights 0 and 10, the start plane is at z=0 facing -Z and the end plane at z=10
         // facing +Z.
         var start = center + axis * cylinder.Height1;
         var end = center + axis * cylinder.Height2;
         entries.Add(CreatePlaneEntry(startId, baseName + "_start", priority, start, -axis, scale));
         entries.Add(CreatePlaneEntry(endId, baseName + "_end", priority, end, axis, scale));
      }

      private static bool TryGetPlanarSurfaceCenter(GeometryBase geometry, out Point3d center, out Vector3d normal)
      {
         // These defaults are what the caller receives when false is returned.
         center = Point3d.Origin;
         normal = Vector3d.ZAxis;

         switch (geometry)
         {
            case Surface surface when surface.TryGetPlane(out var plane) && plane.IsValid:
               // A plain surface uses its own domain midpoint, since it has no BrepFace.
               center = surface.PointAt(surface.Domain(0).Mid, surface.Domain(1).Mid);
               normal = plane.Normal;
               return true;
            // Only one-face Breps qualify; Breps with several faces go through the per-face path.
            case Brep { Faces.Count: 1 } brep when brep.Faces[0].TryGetPlane(out var plane) && plane.IsValid:
               center = EvaluateFaceCentroid(brep.Faces[0]);
               normal = plane.Normal;
               return true;
            case Extrusion extrusion:
               var extrudedBrep = extrusion.ToBrep();
               if (extrudedBrep != null && extrudedBrep.Faces.Count == 1 && extrudedBrep.Faces[0].TryGetPlane(out var extrudedPlane) && extrudedPlane.IsValid)
               {
                  center = EvaluateFaceCentroid(extrudedBrep.Faces[0]);
                  normal = extrudedPlane.Normal;
                  return true;
               }

               break;
         }

         return false;
      }

      private static bool TryGetCylinder(GeometryBase geometry, out Cylinder cylinder)
      {
         // Assigns the out value for the default case, where no TryGetCylinder call runs.
         cylinder = default;
         switch (geometry)
         {
            // TryGetCylinder succeeding is not enough; the cylinder must also be valid.
            case Surface surface when surface.TryGetCylinder(out cylinder):
               return cylinder.IsValid;
            case Extrusion extrusion when extrusion.TryGetCylinder(out cylinder):
               return cylinder.IsValid;
            case Brep { Faces.Count: 1 } brep:
               var faceSurface = brep.Faces[0].UnderlyingSurface();
               return faceSurface != null && faceSurface.TryGetCylinder(out cylinder) && cylinder.IsValid;
            default:
               return false;
         }
      }

      private static Point3d EvaluateFaceCentroid(BrepFace face)
      {
         var u = face.Domain(0);
         var v = face.Domain(1);
         return face.PointAt(u.Mid, v.Mid);
      }

      private static (int X, int Y, int Z, long OriginX, long OriginY, long OriginZ) GetPointNormalSignature(
         Point3d point,
         Vector3d normal,
         double scale)
      {
         // Only the signs of the normal are kept, so tilted normals in the same octant share a
         // key. Coordinates are scaled, divided by 0.001 and rounded: 1.2346 at scale 1 becomes
         // 1235.
         return (
            Math.Sign(normal.X),
            Math.Sign(normal.Y),
            Math.Sign(normal.Z),
            (long)Math.Round(point.X * scale / CentroidQuantizationMeters),
            (long)Math.Round(point.Y * scale / CentroidQuantizationMeters),
            (long)Math.Round(point.Z * scale / CentroidQuantizationMeters));
      }

      private static DomainReferenceGeometryEntry CreatePlaneEntry(
         uint id,
         string name,
         int priority,
         Point3d origin,
         Vector3d normal,
         double scale)
      {
         // The origin is scaled but the normal is stored as given, without scaling or unitizing.
         return new DomainReferenceGeometryEntry
         {
            Id = id,
            Name = name,
            Priority = priority,
            Plane = new DomainPlane
            {
               Origin = ToDomainPoint(origin, scale),
               Normal = new DomainPoint3D(normal.X, normal.Y, normal.Z)
            }
         };
      }

      private static DomainPoint3D ToDomainPoint(Point3d point, double scale)
      {
         // Scaling is a pure multiply on each coordinate, with no offset, so the origin maps to
         // the origin.
         return new DomainPoint3D(point.X * scale, point.Y * scale, point.Z * scale);
      }
   }
}
