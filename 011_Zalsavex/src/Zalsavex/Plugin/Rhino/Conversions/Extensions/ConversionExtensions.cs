/*
 * Extension helpers that convert Rhino geometry and document data into domain and Almetia model
 * types, applying a unit scale factor to positions and lengths but never to direction vectors.
 * TryToDomainCurve is the main curve entry point: it tries a poly-curve, then a polyline, then a
 * single analytic or NURBS segment. Each poly-curve segment goes back through the same helpers,
 * nested poly-curves recursively. The Try methods report failure through a false return with a
 * null out value, leaving callers free to fall back to another route. Other helpers transpose
 * transforms, mesh geometry, build bounding-box artifacts and collect layer, type and block
 * properties from the live Rhino document.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Domain.Geometry;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.Geometry;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Rhino.Conversions.Extensions
{
    public static class ConversionExtensions
    {
        /// <summary>
        /// One full turn in radians, used both as a sweep limit and as the step for unwrapping
        /// angles.
        /// </summary>
        private const double TwoPi = 2.0 * Math.PI;

        /// <summary>
        /// Threshold below which axis lengths, radii and angle differences count as zero.
        /// </summary>
        private const double ZeroTolerance = 1e-10;

        /// <summary>
        /// The outer list is indexed by column, so the result is the transpose of Rhino's row-major
        /// matrix. For example, the X translation t[0,3] ends up at matrix[3][0], the slot that
        /// Scale multiplies.
        /// </summary>
        public static IList<IList<double>> TransformToListsAndTranspose(this global::Rhino.Geometry.Transform t)
        {
            var matrix = new List<IList<double>>(4);

            for (var column = 0; column < 4; column++)
            {
                matrix.Add(
                [
                    0.0, 0.0, 0.0, 0.0
                ]);

                for (var row = 0; row < 4; row++)
                {
                    matrix[column][row] = t[row, column];
                }
            }

            return matrix;
        }

        /// <summary>
        /// Only the translation entries (row 3 of the transposed layout) are scaled, leaving
        /// rotation and scale terms alone. A null matrix is left untouched.
        /// </summary>
        public static void Scale(this Almetia.Core.Model.Math.Transform transform, double scale)
        {
            if (transform.TransformMatrix != null)
            {
                transform.TransformMatrix[3][0] *= scale;
                transform.TransformMatrix[3][1] *= scale;
                transform.TransformMatrix[3][2] *= scale;
            }
        }

        /// <summary>
        /// Coordinates are copied unscaled; only the unit tag is set.
        /// </summary>
        public static Almetia.Core.Model.Geometry.Point ToAlmetia(this Point3d point, Almetia.Core.Model.Geometry.Unit targetUnit)
        {
            return new Almetia.Core.Model.Geometry.Point()
            {
                X = point.X,
                Y = point.Y,
                Z = point.Z,
                Unit = targetUnit
            };
        }

        public static DomainPoint3D ToScaledDomainPoint(this Point3d point, UnitSettings units)
        {
            units.ThrowIfNull();

            // Each coordinate is multiplied by the unit factor; for example, with a factor of
            // 1000, the point (1, 2, 3) becomes (1000, 2000, 3000).
            return new DomainPoint3D(point.X, point.Y, point.Z).Multiply(units.ToAlmetiaScale);
        }

        public static (DomainPoint3D StartPoint, DomainPoint3D EndPoint) ToDomainLineEndpoints(this LineCurve lineCurve, UnitSettings units)
        {
            lineCurve.ThrowIfNull();
            units.ThrowIfNull();

            return (
                lineCurve.PointAtStart.ToScaledDomainPoint(units),
                lineCurve.PointAtEnd.ToScaledDomainPoint(units)
            );
        }

        public static List<DomainPoint3D> ToDomainPolylinePoints(
            this Curve curve,
            MeshingParameters mp,
            UnitSettings units,
            string rhinoObjectId)
        {
            curve.ThrowIfNull();
            mp.ThrowIfNull();
            units.ThrowIfNull();

            // An exact polyline is used when the curve already is one; otherwise the curve is
            // approximated with the meshing tolerances, and an empty approximation raises
            // EmptyGeometryException naming the object.
            if (!curve.TryGetPolyline(out var polyline))
            {
                polyline = curve
                    .ToPolyline(mp.Tolerance, mp.RefineAngle, mp.MinimumEdgeLength, mp.MaximumEdgeLength)
                    ?.ToPolyline() ?? throw new EmptyGeometryException(rhinoObjectId);
            }

            var points = new List<DomainPoint3D>(polyline.Count);

            for (var i = 0; i < polyline.Count; i++)
            {
                points.Add(polyline[i].ToScaledDomainPoint(units));
            }

            return points;
        }

        /// <summary>
        /// Returns false with a null workplane when the curve is not planar or any plane axis is
        /// near zero length. Only the origin is scaled; the axes stay as direction vectors.
        /// </summary>
        public static bool TryGetCurveWorkplane(this Curve curve, double scale, out DomainWorkplane? workplane)
        {
            workplane = null;
            curve.ThrowIfNull();

            if (!curve.TryGetPlane(out var plane))
            {
                return false;
            }

            if (plane.XAxis.Length < ZeroTolerance
                || plane.YAxis.Length < ZeroTolerance
                || plane.ZAxis.Length < ZeroTolerance)
            {
                return false;
            }

            workplane = new DomainWorkplane
            {
                Origin = new DomainPoint3D(plane.Origin.X * scale, plane.Origin.Y * scale, plane.Origin.Z * scale),
                XAxis = new DomainPoint3D(plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z),
                YAxis = new DomainPoint3D(plane.YAxis.X, plane.YAxis.Y, plane.YAxis.Z),
                Normal = new DomainPoint3D(plane.ZAxis.X, plane.ZAxis.Y, plane.ZAxis.Z)
            };

            return true;
        }

        public static bool TryToAnalyticCurve(this Curve curve, UnitSettings units, DomainWorkplane workplane, out DomainCurve? domainCurve)
        {
            domainCurve = null;
            curve.ThrowIfNull();
            workplane.ThrowIfNull();
            units.ThrowIfNull();

            var scale = units.ToAlmetiaScale;

            // Exact line, arc, circle or ellipse forms are tried first; NURBS is the fallback for
            // any other shape.
            if (!curve.TryConvertAnalyticGeometry(scale, out var geometry)
                && !curve.TryConvertNurbsGeometry(scale, out geometry))
            {
                return false;
            }

            // A builder may still hand back null even though the conversion reported success, so
            // this is checked separately.
            if (geometry == null)
            {
                return false;
            }

            domainCurve = new DomainCurve
            {
                Segments =
                [
                    geometry
                ],
                Workplane = workplane
            };

            return true;
        }

        public static bool TryToDomainCurve(this Curve curve, UnitSettings units, DomainWorkplane workplane, out DomainCurve? domainCurve)
        {
            domainCurve = null;
            curve.ThrowIfNull();
            workplane.ThrowIfNull();
            units.ThrowIfNull();

            // Order matters: the multi-segment forms are tried first, and each falls through to
            // the single-segment analytic route when it fails. A two-point polyline, for example,
            // yields only one segment, fails TryConvertPolylineCurve and becomes a line here.
            if (curve is PolyCurve polyCurve
                && polyCurve.TryConvertPolyCurve(units, workplane, out domainCurve))
            {
                return true;
            }

            if (curve is PolylineCurve polylineCurve
                && polylineCurve.TryConvertPolylineCurve(units, workplane, out domainCurve))
            {
                return true;
            }

            return curve.TryToAnalyticCurve(units, workplane, out domainCurve);
        }

        /// <summary>
        /// Returns null when the geometry cannot become a Brep or meshing yields nothing. Several
        /// face meshes are appended into one new mesh.
        /// </summary>
        public static Mesh? RhinoGeometryToMesh(this GeometryBase toMesh, MeshingParameters meshingParameters)
        {
            var brep = Brep.TryConvertBrep(toMesh);

            if (brep is null)
            {
                return null;
            }

            var meshes = Mesh.CreateFromBrep(
                brep,
                meshingParameters);

            if (meshes == null)
            {
                return null;
            }

            if (meshes.Length > 1)
            {
                var returnMesh = new Mesh();
                returnMesh.Append(meshes);
                return returnMesh;
            }

            return meshes[0];
        }

        /// <summary>
        /// The offset is the box centre after scaling, and all values are narrowed to float. For
        /// example, min (0,0,0) and max (2,4,6) at scale 1000 give max (2000,4000,6000) and offset
        /// (1000,2000,3000).
        /// </summary>
        public static DomainArtifact ToBoundingBoxArtifact(this BoundingBox boundingBox, Guid objectId, double scale)
        {
            var min = boundingBox.Min * scale;
            var max = boundingBox.Max * scale;

            var offset =
                (max + min) / 2.0;

            var data = new BoundingBoxArtifactData()
            {
                BoundingBoxMin = new BoundingBoxArtifactComponent()
                {
                    X = (float)min.X,
                    Y = (float)min.Y,
                    Z = (float)min.Z,
                },
                BoundingBoxMax = new BoundingBoxArtifactComponent()
                {
                    X = (float)max.X,
                    Y = (float)max.Y,
                    Z = (float)max.Z,
                },
                BoundingBoxOffset = new BoundingBoxArtifactComponent()
                {
                    X = (float)offset.X,
                    Y = (float)offset.Y,
                    Z = (float)offset.Z,
                },
            };

            return data.ToArtifact(objectId);
        }

        /// <summary>
        /// An invalid box yields null rather than an empty list.
        /// </summary>
        public static List<DomainArtifact>? ToBoundingBoxArtifacts(this BoundingBox boundingBox, Guid objectId, double scale)
        {
            if (boundingBox.IsValid)
            {
                return
                [
                    boundingBox.ToBoundingBoxArtifact(objectId, scale)
                ];
            }

            return null;
        }

        /// <summary>
        /// The Revit category is always GenericModels, whatever the object is.
        /// </summary>
        public static DomainExternalProperties GetExternalProperties(this Guid objectId, uint hash)
        {
            return new DomainExternalProperties()
            {
                RhinoObjectBase = new DomainRhinoObjectBaseData
                {
                    RhinoObjectId = objectId,
                    Hash = hash
                },
                RevitCategoryValue = new DomainRevitCategoryValueData
                {
                    Value = DomainRevitCategory.GenericModels
                }
            };
        }

        /// <summary>
        /// When the document or the object cannot be found, the existing Properties are returned as
        /// they are, possibly null. Otherwise the existing dictionary is updated in place, or a new
        /// one is created, and the Layer and Type keys are overwritten.
        /// </summary>
        public static Dictionary<string, string> GetProperties(
            this Pending.RhinoConversionBase rhinoConversion,
            string? typeValue = null)
        {
            var rhinoDoc = RhinoDoc.FromRuntimeSerialNumber(
                rhinoConversion.ConversionOptions.DocumentRuntimeSerialNumber);

            if (rhinoDoc == null)
            {
                return rhinoConversion.Properties;
            }

            var rhinoObject = rhinoDoc.Objects.FindId(rhinoConversion.RhinoObjectId);

            if (rhinoObject == null)
            {
                return rhinoConversion.Properties;
            }

            var returnDictionary = rhinoConversion.Properties ?? [];

            var layer = rhinoDoc.Layers.FindIndex(rhinoObject.Attributes.LayerIndex);
            // Rhino's layer path separator is replaced with "/", and an unresolved layer gives an
            // empty string.
            var layerName = layer?.FullPath?.Replace(ModelComponent.NamePathSeparator, "/")
                ?? string.Empty;

            returnDictionary["aod:rhino/object/attribute/Layer"] = layerName;

            // A caller-supplied type label takes precedence over the Rhino object type name.
            var type = typeValue
                ?? rhinoObject.ObjectType.ToString();

            returnDictionary["aod:rhino/object/attribute/Type"] = type;

            // The Block key is written only for block instances, so other objects keep any Block
            // value already present.
            if (rhinoObject is InstanceObject instanceObject)
            {
                var blockName = instanceObject.InstanceDefinition.Name;

                returnDictionary["aod:rhino/object/attribute/Block"] = blockName;
            }

            return returnDictionary;
        }

        /// <summary>
        /// Nested poly-curves and polylines are flattened into one segment list. Every other
        /// segment must convert to exactly one analytic or NURBS segment, or the whole poly-curve
        /// fails.
        /// </summary>
        private static bool TryConvertPolyCurve(
            this PolyCurve polyCurve,
            UnitSettings units,
            DomainWorkplane workplane,
            out DomainCurve? domainCurve)
        {
            domainCurve = null;

            var segments = new List<DomainCurveGeometry>(polyCurve.SegmentCount);

            for (var i = 0; i < polyCurve.SegmentCount; i++)
            {
                var segment = polyCurve.SegmentCurve(i);

                if (segment is PolyCurve nestedPolyCurve
                    && nestedPolyCurve.TryConvertPolyCurve(units, workplane, out var nestedDomainCurve)
                    && nestedDomainCurve?.Segments != null)
                {
                    segments.AddRange(nestedDomainCurve.Segments);
                    continue;
                }

                if (segment is PolylineCurve polylineCurve
                    && polylineCurve.TryConvertPolylineCurve(units, workplane, out var polylineDomainCurve)
                    && polylineDomainCurve?.Segments != null)
                {
                    segments.AddRange(polylineDomainCurve.Segments);
                    continue;
                }

                if (!segment.TryToAnalyticCurve(units, workplane, out var analyticCurve)
                    || analyticCurve?.Segments?.Count != 1)
                {
                    return false;
                }

                segments.Add(analyticCurve.Segments[0]);
            }

            // Fewer than two segments is treated as failure, leaving single-segment curves to the
            // analytic route in TryToDomainCurve.
            if (segments.Count < 2)
            {
                return false;
            }

            domainCurve = new DomainCurve
            {
                Segments = segments,
                Workplane = workplane
            };

            return true;
        }

        private static bool TryConvertPolylineCurve(
            this PolylineCurve polylineCurve,
            UnitSettings units,
            DomainWorkplane workplane,
            out DomainCurve? domainCurve)
        {
            domainCurve = null;

            if (!polylineCurve.TryGetPolyline(out var polyline)
                || polyline.Count < 2)
            {
                return false;
            }

            // Each consecutive vertex pair becomes one line segment; for example, four vertices
            // give three segments. Pairs for which the builder returns null are dropped.
            var segments = new List<DomainCurveGeometry>(polyline.Count - 1);

            for (var i = 1; i < polyline.Count; i++)
            {
                var start = polyline[i - 1].ToScaledDomainPoint(units);
                var end = polyline[i].ToScaledDomainPoint(units);
                var lineGeometry = DomainCurveGeometryBuilder.CreateLineGeometry(start, end);

                if (lineGeometry != null)
                {
                    segments.Add(lineGeometry);
                }
            }

            // As with poly-curves, a single surviving segment is rejected so the curve can go the
            // analytic-line route instead.
            if (segments.Count < 2)
            {
                return false;
            }

            domainCurve = new DomainCurve
            {
                Segments = segments,
                Workplane = workplane
            };

            return true;
        }

        private static bool TryConvertAnalyticGeometry(this Curve curve, double scale, out DomainCurveGeometry? geometry)
        {
            // Short-circuit order is line, then arc or circle, then ellipse. Each attempt
            // overwrites geometry, so the out value always comes from the last attempt made.
            return curve.TryConvertAnalyticLine(scale, out geometry)
                || curve.TryConvertAnalyticArcOrCircle(scale, out geometry)
                || curve.TryConvertAnalyticEllipse(scale, out geometry);
        }

        private static bool TryConvertNurbsGeometry(this Curve curve, double scale, out DomainCurveGeometry? geometry)
        {
            geometry = null;
            var nurbsCurve = curve as NurbsCurve ?? curve.ToNurbsCurve();

            // A curve with fewer control points than its order cannot form a valid NURBS and is
            // rejected.
            if (nurbsCurve == null
                || nurbsCurve.Points.Count < nurbsCurve.Order)
            {
                return false;
            }

            var controlPoints = new List<DomainPoint3D>(nurbsCurve.Points.Count);
            var weights = new List<double>(nurbsCurve.Points.Count);

            for (var i = 0; i < nurbsCurve.Points.Count; i++)
            {
                var controlPoint = nurbsCurve.Points[i];
                var location = controlPoint.Location;

                controlPoints.Add(new DomainPoint3D(
                    location.X * scale,
                    location.Y * scale,
                    location.Z * scale));

                weights.Add(controlPoint.Weight);
            }

            // Rhino stores N + order - 2 knots, so the first and last knots are duplicated to
            // reach N + order. For example, a cubic (order 4) with 4 points has knots
            // [0,0,0,1,1,1], which become [0,0,0,0,1,1,1,1].
            var knotVector = new List<double>(nurbsCurve.Knots.Count + 2)
            {
                nurbsCurve.Knots[0]
            };

            for (var i = 0; i < nurbsCurve.Knots.Count; i++)
            {
                knotVector.Add(nurbsCurve.Knots[i]);
            }

            knotVector.Add(nurbsCurve.Knots[nurbsCurve.Knots.Count - 1]);

            // Weights are passed only for rational curves; the parameter domain is passed
            // unscaled.
            geometry = DomainCurveGeometryBuilder.CreateNurbsGeometry(
                (uint)nurbsCurve.Order,
                controlPoints,
                knotVector,
                nurbsCurve.IsRational ? weights : null,
                nurbsCurve.Domain.Min,
                nurbsCurve.Domain.Max);

            return geometry != null;
        }

        private static bool TryConvertAnalyticLine(this Curve curve, double scale, out DomainCurveGeometry? geometry)
        {
            geometry = null;

            // Only the endpoints are used, so any curve Rhino reports as linear is reduced to a
            // straight line segment.
            if (!(curve is LineCurve) && !curve.IsLinear())
            {
                return false;
            }

            geometry = DomainCurveGeometryBuilder.CreateLineGeometry(
                curve.PointAtStart.ToScaledPoint3D(scale),
                curve.PointAtEnd.ToScaledPoint3D(scale));

            return geometry != null;
        }

        private static bool TryConvertAnalyticArcOrCircle(this Curve curve, double scale, out DomainCurveGeometry? geometry)
        {
            geometry = null;

            if (!curve.TryGetArc(out var arc))
            {
                return false;
            }

            var isCircle = curve.IsCircle();
            var startAngle = arc.StartAngle;
            // A full circle is given an end angle exactly one turn after its start. An open arc
            // keeps its own end and must sweep strictly between 0 and 2π; for example, start 0 and
            // end π/2 pass.
            var endAngle = isCircle ? startAngle + TwoPi : arc.EndAngle;
            var sweepAngle = endAngle - startAngle;

            if (!isCircle && (sweepAngle <= 0.0 || sweepAngle >= TwoPi))
            {
                return false;
            }

            // Centre and radius are scaled, while the normal and X axis stay as unit directions.
            geometry = DomainCurveGeometryBuilder.CreateArcGeometry(
                arc.Plane.Origin.ToScaledPoint3D(scale),
                arc.Plane.ZAxis.ToVector3D(),
                arc.Plane.XAxis.ToVector3D(),
                arc.Radius * scale,
                startAngle,
                endAngle);

            return geometry != null;
        }

        private static bool TryConvertAnalyticEllipse(this Curve curve, double scale, out DomainCurveGeometry? geometry)
        {
            geometry = null;

            if (!curve.TryGetEllipse(out var ellipse))
            {
                return false;
            }

            if (!curve.TryGetEllipseAngleDomain(ellipse, out var startParameter, out var endParameter))
            {
                return false;
            }

            geometry = DomainCurveGeometryBuilder.CreateEllipseGeometry(
                ellipse.Plane.Origin.ToScaledPoint3D(scale),
                ellipse.Plane.ZAxis.ToVector3D(),
                ellipse.Plane.XAxis.ToVector3D(),
                ellipse.Plane.YAxis.ToVector3D(),
                ellipse.Radius1 * scale,
                ellipse.Radius2 * scale,
                startParameter,
                endParameter);

            return geometry != null;
        }

        private static bool TryGetEllipseAngleDomain(
            this Curve curve,
            Ellipse ellipse,
            out double startParameter,
            out double endParameter)
        {
            // A closed ellipse always gets the full 0 to 2π range, with no point sampling.
            if (curve.IsClosed
                && curve.IsEllipse())
            {
                startParameter = 0.0;
                endParameter = TwoPi;
                return true;
            }

            return curve.TryGetEllipseAngleDomainFromGeometry(ellipse, out startParameter, out endParameter);
        }

        private static bool TryGetEllipseAngleDomainFromGeometry(
            this Curve curve,
            Ellipse ellipse,
            out double startParameter,
            out double endParameter)
        {
            // The mid and end angles are unwrapped to be at least the start angle. If the midpoint
            // then lies beyond the end, the curve goes the long way round, so the end gets one
            // more turn. For example, start 3π/4, mid π and end -3π/4 (unwrapped to 5π/4) give a
            // sweep of π/2, which is accepted.
            startParameter = ellipse.GetEllipseAngleRadians(curve.PointAtStart);

            var mid = ellipse.GetEllipseAngleRadians(
                curve.PointAt(curve.Domain.Mid)).UnwrapAngleForward(startParameter);

            endParameter = ellipse.GetEllipseAngleRadians(curve.PointAtEnd)
                .UnwrapAngleForward(startParameter);

            if (mid > endParameter + ZeroTolerance)
            {
                endParameter += TwoPi;
            }

            var sweepAngle = endParameter - startParameter;
            // Sweeps that are near zero or near a full turn are rejected. On failure only
            // endParameter is reset; startParameter keeps its computed value.
            if (sweepAngle <= ZeroTolerance
                || sweepAngle >= TwoPi - ZeroTolerance)
            {
                endParameter = 0;
                return false;
            }

            return true;
        }

        private static double GetEllipseAngleRadians(this Ellipse ellipse, Point3d point)
        {
            // Vector products here are dot products, projecting the point onto the ellipse's X and
            // Y axes.
            var delta = point - ellipse.Plane.Origin;
            var x = delta * ellipse.Plane.XAxis;
            var y = delta * ellipse.Plane.YAxis;

            if (ellipse.Radius1 < ZeroTolerance
                || ellipse.Radius2 < ZeroTolerance)
            {
                return 0.0;
            }

            // For a point x = R1·cos t, y = R2·sin t, this gives atan2(R1R2·sin t, R1R2·cos t) =
            // t, the ellipse parameter rather than the polar angle. Degenerate radii return 0.
            return Math.Atan2(y * ellipse.Radius1, x * ellipse.Radius2);
        }

        /// <summary>
        /// Whole turns are added until the angle is not below the reference; it is never reduced.
        /// For example, -π/2 against a reference of 0 becomes 3π/2.
        /// </summary>
        private static double UnwrapAngleForward(this double angle, double reference)
        {
            var unwrappedAngle = angle;

            while (unwrappedAngle < reference - ZeroTolerance)
            {
                unwrappedAngle += TwoPi;
            }

            return unwrappedAngle;
        }

        private static DomainPoint3D ToScaledPoint3D(this Point3d point, double scale)
        {
            return new DomainPoint3D(point.X * scale, point.Y * scale, point.Z * scale);
        }

        /// <summary>
        /// Direction vectors are copied without unit scaling.
        /// </summary>
        private static DomainPoint3D ToVector3D(this Vector3d vector)
        {
            return new DomainPoint3D(vector.X, vector.Y, vector.Z);
        }
    }
}
