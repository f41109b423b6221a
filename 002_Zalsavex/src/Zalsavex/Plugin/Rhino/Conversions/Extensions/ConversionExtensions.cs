using Almetia.Core.Model;
using Almetia.Core.Model.External;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Model.Math;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Geometry;
using Rhino.Collections;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using Line = Zalsavex.Plugin.Core.Models.Geometry.Line;
using Point = Almetia.Core.Model.Geometry.Point;
using Polyline = Zalsavex.Plugin.Core.Models.Geometry.Polyline;
using Transform = Almetia.Core.Model.Math.Transform;

namespace Zalsavex.Plugin.Rhino.Conversions.Extensions
{
    /// <summary>
    /// Extension methods for Conversions
    /// </summary>
    public static class ConversionExtensions
    {
        /// <summary>
        /// Builds a 4x4 nested list in which element [row][col] is Rhino's [col, row]; Rhino's
        /// translation column 3 ends up in row 3.
        /// </summary>
        public static IList<IList<double>> TransformToListsAndTranspose(this global::Rhino.Geometry.Transform t)
        {
            // Do a transpose since Almetia transforms are column major and Rhino's are row major
            IList<IList<double>> almetiaMatrix = new List<IList<double>>(4);

            for (int row = 0; row < 4; row++)
            {
                // Each row is pre-filled with four zeros so it can be written by index in the
                // inner loop.
                almetiaMatrix.Add(new List<double>(4) { 0.0, 0.0, 0.0, 0.0 });

                for (int col = 0; col < 4; col++)
                {
                    almetiaMatrix[row][col] = t[col, row];
                }
            }

            return almetiaMatrix;
        }

        /// <summary>
        /// Scale the translation of a transform based on the asset unit
        /// </summary>
        /// <param name="transform">Transform to scale</param>
        /// <param name="scale">Scale factor</param>
        public static void Scale(this Transform transform, double scale)
        {
            // Only the translation row, row 3 of the column-major matrix, is scaled; rotation and
            // scale terms stay unitless. With a scale of 1000, a translation of (1, 2, 3) becomes
            // (1000, 2000, 3000).
            if (transform.TransformMatrix != null)
            {
                transform.TransformMatrix[3][0] *= scale;
                transform.TransformMatrix[3][1] *= scale;
                transform.TransformMatrix[3][2] *= scale;
            }
        }

        /// <summary>
        /// Converts a <see cref="Point3d"/> to almetia <see cref="Point" /> type
        /// </summary>
        /// <param name="point">Point to convert</param>
        /// <param name="targetUnit">Target unit</param>
        /// <returns>Almetia point</returns>
        public static Point ToAlmetia(this Point3d point, Unit targetUnit)
        {
            // The coordinates are copied unchanged; only the unit label is set, and scaling is the
            // caller's job.
            return new Point
            {
                X = point.X,
                Y = point.Y,
                Z = point.Z,
                Unit = targetUnit
            };
        }

        /// <summary>
        ///  Converts Rhino Point to Almetia PointSchema
        /// </summary>
        /// <param name="point">Point to convert</param>
        /// <param name="units">Conversion unit settings</param>
        /// <returns>Almetia PointSchema</returns>
        public static PointSchema ToPointSchema(this Point3d point, UnitSettings units)
        {
            ValidationExtensions.ThrowIfNull(units, nameof(units));
            // The point is labelled with the target unit, then multiplied by the scale factor to
            // that unit.
            var geometryPoint = point.ToAlmetia(units.AlmetiaUnit).Multiply(units.ToAlmetiaScale);
            return new PointSchema { Point = geometryPoint };
        }

        /// <summary>
        ///  Converts Rhino LineCurve to Almetia LineSchema
        /// </summary>
        /// <param name="lineCurve">LineCurve to convert</param>
        /// <param name="units">Conversion unit settings</param>
        /// <returns>Almetia LineSchema</returns>
        public static LineSchema ToLineSchema(this LineCurve lineCurve, UnitSettings units)
        {
            ValidationExtensions.ThrowIfNull(lineCurve, nameof(lineCurve));
            ValidationExtensions.ThrowIfNull(units, nameof(units));
            
            var start = lineCurve.PointAtStart.ToAlmetia(units.AlmetiaUnit).Multiply(units.ToAlmetiaScale);
            var end = lineCurve.PointAtEnd.ToAlmetia(units.AlmetiaUnit).Multiply(units.ToAlmetiaScale);
            var line = new Line(start, end);
            return new LineSchema { Line = line };
        }

        /// <summary>
        /// Uses the curve's own vertices if it already is a polyline, otherwise approximates it
        /// with the meshing tolerances. Throws EmptyGeometryException with the object id when no
        /// polyline can be obtained.
        /// </summary>
        public static PolylineSchema ToPolylineSchema(this Curve curve, MeshingParameters mp, UnitSettings units, string rhinoObjectId)
        {
          
            ValidationExtensions.ThrowIfNull(curve, nameof(curve));
            ValidationExtensions.ThrowIfNull(mp, nameof(mp));
            ValidationExtensions.ThrowIfNull(units, nameof(units));

            // try to directly convert to polyline first
            if (!curve.TryGetPolyline(out global::Rhino.Geometry.Polyline curvePolyline))
            {
                // if that fails, convert to nurbs curve first, then to polyline
                curvePolyline = curve.ToPolyline(mp.Tolerance, mp.RefineAngle, mp.MinimumEdgeLength, mp.MaximumEdgeLength)?.ToPolyline();
                // The approximation can give nothing back, and that case is reported as empty
                // geometry instead of failing on a null later.
                if (curvePolyline is null)
                {
                    throw new EmptyGeometryException(rhinoObjectId);
                }
            }
            // Each vertex is converted and scaled in order, so the polyline keeps Rhino's vertex
            // order.
            var points = new Point[curvePolyline.Count];
            for (int i = 0; i < curvePolyline.Count; i++)
            {
                points[i] = curvePolyline[i].ToAlmetia(units.AlmetiaUnit).Multiply(units.ToAlmetiaScale);
            }
            var pl = new Polyline(points);
            return new PolylineSchema { Polyline = pl };
        }

        /// <summary>
        /// Convert a Rhino Geometry (Brep or Mesh) to a Rhino Mesh
        /// </summary>
        /// <param name="toMesh">Geometry to mesh</param>
        /// <param name="meshingParameters">Meshing parameters</param>
        /// <returns>The mesh, or null if the geometry cannot be meshed</returns>
        public static Mesh RhinoGeometryToMesh(this GeometryBase toMesh, MeshingParameters meshingParameters)
        {
            // Only geometry that converts to a Brep can be meshed; anything else returns null.
            var brep = Brep.TryConvertBrep(toMesh);
            if (brep is null)
            {
                return null;
            }

            var meshes = Mesh.CreateFromBrep(brep, meshingParameters);
            if (meshes is null)
            {
                return null;
            }

            // A Brep can mesh into several pieces, one per face; they are joined into one mesh so
            // the caller always gets a single mesh.
            if (meshes.Length > 1)
            {
                var mesh = new Mesh();
                mesh.Append(meshes);
                return mesh;
            }

            // A successful result with no elements would throw here.
            return meshes[0];
        }

        /// <summary>
        /// Convert a <see cref="BoundingBox"/> to a
        /// <see cref="Artifact"/>.
        /// </summary>
        /// <param name="boundingBox">The <see cref="BoundingBox"/> to convert.</param>
        /// <param name="objectId">The owner's ID</param>
        /// <param name="scale">Unit conversion scale</param>
        /// <returns>An equivalent <see cref="Artifact"/>.</returns>
        public static Artifact ToBoundingBoxArtifact(this BoundingBox boundingBox, Guid objectId, double scale)
        {
            // Both corners are scaled before the centre is taken. For min (0,0,0), max (2,4,6) and
            // scale 1000, the offset is (1000,2000,3000).
            var min = boundingBox.Min * scale;
            var max = boundingBox.Max * scale;
            var center = (max + min) / 2;
            var boundingBoxArtifactData = new BoundingBoxArtifactData
            {
                BoundingBoxMin = new BoundingBoxArtifactComponent { X = (float)min.X, Y = (float)min.Y, Z = (float)min.Z },
                BoundingBoxMax = new BoundingBoxArtifactComponent { X = (float)max.X, Y = (float)max.Y, Z = (float)max.Z },
                BoundingBoxOffset = new BoundingBoxArtifactComponent { X = (float)center.X, Y = (float)center.Y, Z = (float)center.Z }
            };

            return boundingBoxArtifactData.ToArtifact(objectId);
        }

        /// <summary>
        /// Wraps the standard conversion of a <see cref="BoundingBox"/> to an
        /// <see cref="Artifact"/> to manage the case where the <see cref="BoundingBox"/>
        /// is invalid. (In such cases null is returned).
        /// </summary>
        /// <param name="boundingBox">The <see cref="BoundingBox"/> to convert.</param>
        /// <param name="objectId">The owner's ID</param>
        /// <param name="scale">Unit conversion scale</param>
        /// <returns>An equivalent collection of <see cref="Artifact"/>.</returns>
        public static List<Artifact> ToBoundingBoxArtifacts(this BoundingBox boundingBox, Guid objectId, double scale)
        {
            // An invalid box, including BoundingBox.Empty, gives null rather than an empty list.
            return boundingBox.IsValid ? new List<Artifact> { boundingBox.ToBoundingBoxArtifact(objectId, scale) } : null;
        }

        /// <summary>
        /// Creates and Almetia external properties object form an object id and hash
        /// </summary>
        /// <param name="objectId">Object id</param>
        /// <returns>External properties object</returns>
        public static ExternalProperties GetExternalProperties(this Guid objectId, uint hash)
        {
            // The Rhino id and content hash are attached so the platform object can be matched
            // back to its source object.
            return new ExternalProperties
            {
                RhinoObjectBase = new Almetia.Core.Model.External.Rhino.RhinoObjectBaseSchema
                {
                    RhinoObjectId = objectId,
                    Hash = hash
                }
            };
        }
    }
}
