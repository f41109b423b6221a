/*
 * Converts between Revit geometry and the plugin's domain objects in both directions. Canvas
 * points of a given size map onto a view outline, with an inverse for the way back, and curves
 * become lines, polylines, exact analytic segments or tessellated fallbacks. Curve chains merge
 * into one ordered point list: each step's reversible index from AddPoints feeds the next
 * orientation check. Floors, ceilings and roofs become slab profiles built from their sketches,
 * with floor cantilevers applied to the edges. Lengths are multiplied by a scale, usually
 * UnitSettings.ToAlmetiaScale, while directions, knots and weights stay unscaled.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Domain.Data.Reference;
using Zalsavex.Plugin.Core.Domain.Geometry;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.Geometry;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Extensions;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;

namespace Zalsavex.Plugin.Revit.Conversions.Extensions
{
    /// <summary>
    /// Stateless extension methods; the only shared values are the two constants below, so calls
    /// can run in any order.
    /// </summary>
    internal static class ConversionExtensions
    {
        /// <summary>
        /// Full sweep of an arc or ellipse in radians, used for closed curves and to reject sweeps
        /// of a full turn or more.
        /// </summary>
        private const double TwoPi = 2 * Math.PI;
        /// <summary>
        /// Distance tolerance in Revit internal length units (feet) for endpoint matching,
        /// elevation checks and deciding whether a cantilever is zero.
        /// </summary>
        private const double CoordinateToleranceFeet = 0.000001;

        /// <summary>
        /// Copies the coordinates as they are, with no unit change.
        /// </summary>
        public static XYZ ToXYZ(this DomainPoint3D point) => new XYZ(point.X, point.Y, point.Z);

        /// <summary>
        /// Multiplies by the factor between the two units before copying, so a factor of 2 turns
        /// (1, 2, 3) into (2, 4, 6).
        /// </summary>
        public static XYZ ToXYZ(this DomainPoint3D point, DomainUnit sourceUnit, DomainUnit targetUnit)
        {
            var scaleFactor = UnitConversionExtensions.GetScaleFactor(sourceUnit, targetUnit);
            return point.Multiply(scaleFactor).ToXYZ();
        }

        public static XYZ ToXYZ(this DomainPoint3D point, double scale) => point.Multiply(scale).ToXYZ();

        /// <summary>
        /// Maps a point on a canvas of the given size, with its origin at the canvas centre, onto
        /// the outline. For example, outline Min (2,3), Max (6,5) gives p = 4 and q = 2; on a 400 x
        /// 200 canvas, point (100, -50) scales to (1, -0.5), and adding the half extents (2, 1) and
        /// Min (2, 3) gives (5, 3.5). Z is always 0. A zero width or height gives infinite or NaN
        /// coordinates rather than an exception.
        /// </summary>
        public static XYZ ToSheetXYZ(this DomainPoint3D point, Size size, BoundingBoxUV viewOutline)
        {
            viewOutline.ThrowIfNull(nameof(viewOutline));
            var p = viewOutline.Max.U - viewOutline.Min.U; // length of the sheet view in feet
            var q = viewOutline.Max.V - viewOutline.Min.V; // height of the sheet view in feet

            return new XYZ(point.X * p / size.Width, point.Y * q / size.Height, 0)
                   + new XYZ(p / 2, q / 2, 0)
                   + new XYZ(viewOutline.Min.U, viewOutline.Min.V, 0);
        }

        /// <summary>
        /// 2D views use the sheet mapping directly; other views also undo the projection so the
        /// result is in model space.
        /// </summary>
        public static XYZ ToViewXYZ(this DomainPoint3D point, Size size, BoundingBoxUV viewOutline, Transform modelToProjectionTransform, View view) => view.Is2D()
                ? point.ToSheetXYZ(size, viewOutline)
                : point.ToViewXYZ(size, viewOutline, modelToProjectionTransform);


        public static XYZ ToViewXYZ(this DomainPoint3D point, Size size, BoundingBoxUV viewOutline, Transform modelToProjectionTransform)
        {
            viewOutline.ThrowIfNull(nameof(viewOutline));
            modelToProjectionTransform.ThrowIfNull(nameof(modelToProjectionTransform));

            return modelToProjectionTransform.Inverse.OfPoint(point.ToSheetXYZ(size, viewOutline));
        }

        public static XYZ ToView3dXYZ(
            this DomainPoint3D point,
            Size size,
            View3D view3d,
            Transform modelToProjectionTransform,
            XYZ viewDirection,
            BoundingBoxUV viewOutline,
            ILogger logger)
        {
            view3d.ThrowIfNull(nameof(view3d));
            modelToProjectionTransform.ThrowIfNull(nameof(modelToProjectionTransform));
            viewDirection.ThrowIfNull(nameof(viewDirection));
            viewOutline.ThrowIfNull(nameof(viewOutline));

            // This view-plane point serves both as the start of the element search along the view
            // direction and as the fallback result.
            var candidateInViewPlane = point.ToViewXYZ(size, viewOutline, modelToProjectionTransform);

            // In 3D prospective/perspective views, markups placed on an element surface still need to
            // surface the element they were picked against. Search along the camera ray for the nearest
            // element intersection, then fall back to the 2D view-plane projection when no element is hit.
            if (view3d.TryFindClosestElementPoint(candidateInViewPlane, viewDirection, out var closestElementPoint, logger))
            {
                return closestElementPoint;
            }

            return candidateInViewPlane;
        }

        public static DomainPoint3D ToDomainPoint(this XYZ xyz)
        {
            xyz.ThrowIfNull(nameof(xyz));

            return new DomainPoint3D(xyz.X, xyz.Y, xyz.Z);
        }

        /// <summary>
        /// Every coordinate is multiplied by the same scale, so a scale of 0.5 turns (4, 2, 0) into
        /// (2, 1, 0).
        /// </summary>
        public static DomainPoint3D ToDomainPoint(this XYZ xyz, double scale)
        {
            xyz.ThrowIfNull(nameof(xyz));

            return new DomainPoint3D(xyz.X * scale, xyz.Y * scale, xyz.Z * scale);
        }

        /// <summary>
        /// Reverses ToSheetXYZ. With outline Min (2,3) and Max (6,5) on a 400 x 200 canvas, (5,
        /// 3.5) minus Min and the half extents gives (1, -0.5), which scales back to (100, -50).
        /// The input Z is discarded and the result Z is 0.
        /// </summary>
        public static DomainPoint3D ToDomainSheetPoint(this XYZ xyz, Size size, BoundingBoxUV viewOutline)
        {
            xyz.ThrowIfNull(nameof(xyz));
            viewOutline.ThrowIfNull(nameof(viewOutline));

            var p = viewOutline.Max.U - viewOutline.Min.U; // length of the sheet view in feet
            var q = viewOutline.Max.V - viewOutline.Min.V; // height of the sheet view in feet

            var uv = xyz - new XYZ(viewOutline.Min.U, viewOutline.Min.V, 0) - new XYZ(p / 2, q / 2, 0);
            return new DomainPoint3D(uv.X * size.Width / p, uv.Y * size.Height / q, 0);
        }

        public static DomainPoint3D ToDomainSheetPoint(this XYZ xyz, Size size, BoundingBoxUV viewOutline, Transform modelToProjectionTransform)
        {
            xyz.ThrowIfNull(nameof(xyz));
            viewOutline.ThrowIfNull(nameof(viewOutline));
            modelToProjectionTransform.ThrowIfNull(nameof(modelToProjectionTransform));

            // Projects first, then applies the sheet mapping, so this undoes ToViewXYZ for non-2D
            // views.
            return modelToProjectionTransform.OfPoint(xyz).ToDomainSheetPoint(size, viewOutline);
        }

        /// <summary>
        /// Wraps a scaled Revit point in a domain point object that carries the identity and
        /// metadata fields. The unit is set to the target unit because the coordinates have already
        /// been scaled by ToAlmetiaScale.
        /// </summary>
        public static DomainPoint ToDomainPointObject(
            this XYZ xyz,
            UnitSettings units,
            Guid objectId,
            Guid? parentObjectId,
            Dictionary<string, string> properties,
            DomainExternalProperties externalProperties,
            string? name = default)
        {
            xyz.ThrowIfNull(nameof(xyz));
            externalProperties.ThrowIfNull(nameof(externalProperties));

            var domainPoint = xyz.ToDomainPoint(units.ToAlmetiaScale);

            return new DomainPoint
            {
                ObjectId = objectId,
                ParentObjectId = parentObjectId,
                Properties = properties,
                Unit = units.TargetUnit,
                ExternalProperties = externalProperties,
                Name = name,
                X = domainPoint.X,
                Y = domainPoint.Y,
                Z = domainPoint.Z,
            };
        }

        public static DomainLine ToDomainLine(
            this Line line,
            UnitSettings units,
            Guid objectId,
            Guid? parentObjectId,
            Dictionary<string, string> properties,
            DomainExternalProperties externalProperties,
            string? name = default,
            DomainReferenceGeometry? referenceGeometry = default)
        {
            line.ThrowIfNull(nameof(line));
            externalProperties.ThrowIfNull(nameof(externalProperties));

            // The endpoints below are only read for bound lines, so an unbound line fails here
            // with a ConversionException.
            if (!line.IsBound)
            {
                throw new ConversionException("Line is unbound.");
            }

            return new DomainLine
            {
                ObjectId = objectId,
                ParentObjectId = parentObjectId,
                Properties = properties,
                Unit = units.TargetUnit,
                ExternalProperties = externalProperties,
                Name = name,
                ReferenceGeometry = referenceGeometry,
                Start = line.GetEndPoint(0).ToDomainPoint(units.ToAlmetiaScale),
                End = line.GetEndPoint(1).ToDomainPoint(units.ToAlmetiaScale)
            };
        }

        /// <summary>
        /// Returns a DomainLine for a Revit Line, keeping its exact endpoints, and a DomainPolyline
        /// of tessellated points for any other curve. Callers receive the base type and have to
        /// check which one they got.
        /// </summary>
        public static DomainObject ToDomainLineOrPolyline(
            this Curve curve,
            UnitSettings units,
            Guid objectId,
            Guid? parentObjectId,
            Dictionary<string, string> properties,
            DomainExternalProperties externalProperties,
            string? name = default,
            DomainReferenceGeometry? referenceGeometry = default)
        {
            curve.ThrowIfNull(nameof(curve));
            externalProperties.ThrowIfNull(nameof(externalProperties));

            if (curve is Line line)
            {
                return line.ToDomainLine(units, objectId, parentObjectId, properties, externalProperties, name, referenceGeometry);
            }

            // Tessellation includes both ends of the curve, so a usable curve yields at least two
            // points; fewer than that throws.
            var revitPoints = curve.Tessellate();
            var count = revitPoints.Count;
            if (count < 2)
            {
                throw new ConversionException("Curve has less than 2 points.");
            }

            var points = new List<DomainPoint3D>();
            for (var i = 0; i < count; i++)
            {
                points.Add(revitPoints[i].ToDomainPoint(units.ToAlmetiaScale));
            }

            return new DomainPolyline
            {
                ObjectId = objectId,
                ParentObjectId = parentObjectId,
                Properties = properties,
                Unit = units.TargetUnit,
                ExternalProperties = externalProperties,
                Name = name,
                ReferenceGeometry = referenceGeometry,
                Points = points
            };
        }

        /// <summary>
        /// Joins curves into one point list in which shared endpoints appear once. With
        /// sameParameterSpace, each curve is oriented only by its own parameter range. Otherwise
        /// each curve is oriented by distance to the end of the chain built so far, which may also
        /// flip the previous free segment. Exceptions from GetCurvePoints propagate to the caller.
        /// </summary>
        public static List<DomainPoint3D> MergeCurvesToPoints(this IEnumerable<Curve> curves, UnitSettings units, bool sameParameterSpace)
        {
            var boundaryPoints = new List<DomainPoint3D>();

            // Start index, in boundaryPoints, of the last segment that did not join the chain; -1
            // means there is nothing to flip. AddPoints sets it for the next iteration.
            var reversableSegmentIndex = -1;

            // The tolerance scales with the output unit, because the points are compared after
            // scaling by ToAlmetiaScale.
            double tolerance = 0.0000000001 * units.ToAlmetiaScale;

            foreach (var c in curves)
            {
                var pointsToAdd = GetCurvePoints(c, units);

                // A curve yielding fewer than two points adds nothing and leaves the reversible
                // index from the earlier curve in place.
                if (pointsToAdd is null || pointsToAdd.Length <= 1)
                {
                    continue;
                }

                if (sameParameterSpace)
                {
                    // even if two boundaries intersect closely, it is a new segment, not an extension of the same segment
                    CheckOrientationByParameter(c, pointsToAdd);
                }
                else
                {
                    CheckOrientationByDistance(boundaryPoints, pointsToAdd, tolerance, reversableSegmentIndex);
                }

                // Overwrites the reversible index, so the next curve can only flip the segment
                // added in this iteration.
                AddPoints(boundaryPoints, pointsToAdd, tolerance, out reversableSegmentIndex);
            }

            return boundaryPoints;
        }

        /// <summary>
        /// Same merge as MergeCurvesToPoints, wrapped in a polyline that carries the given identity
        /// and metadata.
        /// </summary>
        public static DomainPolyline MergeCurvesToDomainPolyline(
            this IEnumerable<Curve> curves,
            UnitSettings units,
            bool sameParameterSpace,
            Guid objectId,
            Guid? parentObjectId,
            Dictionary<string, string> properties,
            DomainExternalProperties externalProperties,
            string? name = default,
            DomainReferenceGeometry? referenceGeometry = default)
        {
            externalProperties.ThrowIfNull(nameof(externalProperties));

            var points = curves.MergeCurvesToPoints(units, sameParameterSpace);

            return new DomainPolyline
            {
                ObjectId = objectId,
                ParentObjectId = parentObjectId,
                Properties = properties,
                Unit = units.TargetUnit,
                ExternalProperties = externalProperties,
                Name = name,
                ReferenceGeometry = referenceGeometry,
                Points = points
            };
        }

        /// <summary>
        /// Flattens the transform into 16 values, one basis vector per column and the translation
        /// in the fourth. Only the translation is scaled, so rotation and basis lengths are kept:
        /// origin (10, 0, 0) with scale 0.5 puts 5 at index 12.
        /// </summary>
        public static double[] ToTransformationMatrix(this Transform transform, double scale)
        {
            transform.ThrowIfNull(nameof(transform));

            var translateX = transform.Origin.X * scale;
            var translateY = transform.Origin.Y * scale;
            var translateZ = transform.Origin.Z * scale;

            // Column-major 4x4 transform.
            return new double[] {
                // col1
                transform.BasisX.X,
                transform.BasisX.Y,
                transform.BasisX.Z,
                0,

                // col2
                transform.BasisY.X,
                transform.BasisY.Y,
                transform.BasisY.Z,
                0,

                // col3
                transform.BasisZ.X,
                transform.BasisZ.Y,
                transform.BasisZ.Z,
                0,

                // col4
                translateX,
                translateY,
                translateZ,
                1
            };
        }

        /// <summary>
        /// Same values as ToTransformationMatrix, grouped as four lists of four: each basis vector
        /// followed by 0, then the scaled origin followed by 1.
        /// </summary>
        public static IList<IList<double>> ToAlmetiaTransform(this Transform transform, double scale)
        {
            transform.ThrowIfNull(nameof(transform));

            var origin = new DomainPoint3D(
                transform.Origin.X * scale,
                transform.Origin.Y * scale,
                transform.Origin.Z * scale);

            return new List<IList<double>>
            {
                new List<double> { transform.BasisX.X, transform.BasisX.Y, transform.BasisX.Z, 0.0 },
                new List<double> { transform.BasisY.X, transform.BasisY.Y, transform.BasisY.Z, 0.0 },
                new List<double> { transform.BasisZ.X, transform.BasisZ.Y, transform.BasisZ.Z, 0.0 },
                new List<double> { origin.X, origin.Y, origin.Z, 1.0 }
            };
        }

        public static string ToExternalId(this ElementId elementId, Guid assetId)
        {
            elementId.ThrowIfNull(nameof(elementId));

            // Produces "<assetId>-<element id>", for example "<guid>-12345". A negative id such as
            // -1 gives a double hyphen.
            return ToExternalId(elementId.Value, assetId);
        }

        public static string ToExternalId(this ElementId elementId, Guid assetId, string suffix)
        {
            elementId.ThrowIfNull(nameof(elementId));

            // The suffix is appended to the same base id that the two-argument overload builds.
            return elementId.ToExternalId(assetId).AppendSuffixToExternalId(suffix);
        }

        public static Guid ToStableGuid(this string externalId)
        {
            externalId.ThrowIfNull(nameof(externalId));

            // The Guid constructor takes the hash output as its 16 bytes and throws for any other
            // length. The result depends only on the UTF-8 bytes of the id.
            return new Guid(MD5Helper.HashData(Encoding.UTF8.GetBytes(externalId)));
        }

        /// <summary>
        /// Returns null for a null view, when no bitmap is produced, or when any exception is
        /// thrown; exceptions are logged rather than rethrown.
        /// </summary>
        public static DomainThumbnail? GetThumbnailDomain(this View view, string tempFolder, ILogger logger)
        {
            if (view is null)
            {
                return default;
            }

            try
            {
                using var bitmap = view.ToThumbnail(tempFolder, logger);

                if (bitmap is null)
                {
                    return default;
                }

                // The bytes are copied into a new array while the bitmap is still alive; it is
                // disposed when the using scope ends.
                var byteSequence = bitmap.ToByteSequence();
                var bytes = new byte[byteSequence.Length];
                byteSequence.CopyTo(bytes.AsSpan());

                return new DomainThumbnail
                {
                    Data = bytes,
                    MimeType = DomainMimeType.Png
                };
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to get the view thumbnail.");

                return default;
            }
        }

        /// <summary>
        /// With isZalsavex2, link types use their plain name and other types use "Family : Type",
        /// for example "Desk : 60x30". Without it, the result is "almetia:asset/Desk-60x30".
        /// </summary>
        public static string GetAssetName(this ElementType element, bool isZalsavex2)
        {
            if (isZalsavex2)
            {
                if (element is RevitLinkType)
                {
                    return element.Name;
                }

                return $"{element.FamilyName} : {element.Name}";
            }

            return $"almetia:asset/{element.FamilyName}-{element.Name}";
        }

        /// <summary>
        /// Returns null, not an empty list, for a null or all-zero box; otherwise it returns a list
        /// with one bounding-box artifact.
        /// </summary>
        public static List<DomainArtifact>? ToBoundingBoxArtifactsDomain(this BoundingBoxXYZ boundingBox, Guid objectId, double scale)
        {
            if (!boundingBox.IsValid())
            {
                return default;
            }

            var bbMinScaled = boundingBox.Min * scale;
            var bbMaxScaled = boundingBox.Max * scale;
            // The offset is the box centre after scaling, so Min (0,0,0) and Max (2,4,6) at scale
            // 1 give (1,2,3).
            var bbOffsetScaled = (bbMaxScaled + bbMinScaled) / 2;

            // Narrowing to float keeps only about seven significant digits of each coordinate.
            var bbData = new BoundingBoxArtifactData
            {
                BoundingBoxMin = new BoundingBoxArtifactComponent
                {
                    X = (float)bbMinScaled.X,
                    Y = (float)bbMinScaled.Y,
                    Z = (float)bbMinScaled.Z
                },
                BoundingBoxMax = new BoundingBoxArtifactComponent
                {
                    X = (float)bbMaxScaled.X,
                    Y = (float)bbMaxScaled.Y,
                    Z = (float)bbMaxScaled.Z
                },
                BoundingBoxOffset = new BoundingBoxArtifactComponent
                {
                    X = (float)bbOffsetScaled.X,
                    Y = (float)bbOffsetScaled.Y,
                    Z = (float)bbOffsetScaled.Z
                }
            };            

            var artifact = new DomainArtifact
            {
                ArtifactType = ArtifactConstants.BoundingBoxArtifactType,
                ObjectId = objectId,
                Data = bbData
            };

            return new List<DomainArtifact>() { artifact };
        }

        /// <summary>
        /// A box is rejected only when it is null or both corners are within 1e-10 of the origin; a
        /// box with one corner at the origin still counts as valid.
        /// </summary>
        public static bool IsValid(this BoundingBoxXYZ boundingBox) =>
            boundingBox is not null && !((boundingBox.Min.IsAlmostEqualTo(XYZ.Zero,0.0000000001)) && (boundingBox.Max.IsAlmostEqualTo(XYZ.Zero,0.0000000001)));

        // Gets the graphics style associated with a GeometryObject, if any.
        public static bool TryGetGraphicsStyle(this GeometryObject geometryObject, Document document, [MaybeNullWhen(false)] out GraphicsStyle graphicsStyle)
        {
            // An invalid style id, or an id that resolves to something other than a GraphicsStyle,
            // produces false with a null out value.
            if (geometryObject.GraphicsStyleId != ElementId.InvalidElementId &&
                document.GetElement(geometryObject.GraphicsStyleId) is GraphicsStyle gs)
            {
                graphicsStyle = gs;
                return true;
            }
            graphicsStyle = default;
            return false;
        }

        // Checks if a category is hidden by categories, check parents all the way up to see if visibility is off.
        public static bool IsHidden(this Category cat, View publishingView)
        {
            // Stops at the first hidden ancestor. For example, a visible subcategory under a
            // hidden parent returns true on the second pass.
            var result = false;
            while (!result && cat is not null && cat.Id != ElementId.InvalidElementId)
            {
                try
                {
                    // A category that cannot be found in the view's document ends the walk as not
                    // hidden, even if a parent further up might be hidden.
                    var docCategory = Category.GetCategory(publishingView.Document, cat.Id);
                    if (docCategory is null)
                    {
                        return false;
                    }

                    result = !cat.get_Visible(publishingView);
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    // cat.get_Visible(publishingView) can throw ArgumentException, so we catch it here
                    result = false;
                }

                // Moves on to the parent even after an ArgumentException, so a failed check on a
                // subcategory does not hide the parent's state.
                cat = cat.Parent;
            }

            return result;
        }

        /// <summary>
        /// Geometry without a resolvable graphics style is treated as visible.
        /// </summary>
        public static bool IsHidden(this GeometryObject geometryObject, Document document, View publishingView)
        {
            // Check this element's category
            if (geometryObject.TryGetGraphicsStyle(document, out var graphicsStyle) &&
                graphicsStyle.GraphicsStyleCategory.IsHidden(publishingView))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// On success, the origin is scaled but the three axes are unit vectors left unscaled. A
        /// missing sketch plane or a near-zero axis returns false with a null workplane.
        /// </summary>
        public static bool TryGetCurveWorkplane(this ModelCurve modelCurve, double scale, out DomainWorkplane? workplane)
        {
            workplane = default;
            modelCurve.ThrowIfNull(nameof(modelCurve));

            var sketchPlane = modelCurve.SketchPlane;
            if (sketchPlane is null)
            {
                return false;
            }

            var plane = sketchPlane.GetPlane();
            var origin = plane.Origin;
            var xAxis = plane.XVec.Normalize();
            var yAxis = plane.YVec.Normalize();
            var normal = plane.Normal.Normalize();

            if (xAxis.GetLength() < 0.0000000001 ||
                yAxis.GetLength() < 0.0000000001 ||
                normal.GetLength() < 0.0000000001)
            {
                return false;
            }

            workplane = new DomainWorkplane
            {
                Origin = new DomainPoint3D(origin.X * scale, origin.Y * scale, origin.Z * scale),
                XAxis = new DomainPoint3D(xAxis.X, xAxis.Y, xAxis.Z),
                YAxis = new DomainPoint3D(yAxis.X, yAxis.Y, yAxis.Z),
                Normal = new DomainPoint3D(normal.X, normal.Y, normal.Z)
            };

            return true;
        }

        /// <summary>
        /// Produces a single-segment curve from the exact geometry. Curve types the dispatcher
        /// cannot convert return false with a null out value, and no tessellation fallback is tried
        /// here.
        /// </summary>
        public static bool TryToDomainCurve(
            this Curve curve,
            UnitSettings units,
            out DomainCurve? domainCurve,
            DomainWorkplane? workplane = default)
        {
            domainCurve = null;

            curve.ThrowIfNull(nameof(curve));
            units.ThrowIfNull(nameof(units));

            var scale = units.ToAlmetiaScale;
            if (!curve.TryConvertCurveGeometry(scale, out var geometry) || geometry is null)
            {
                return false;
            }

            domainCurve = new DomainCurve
            {
                Segments = new[] { geometry },
                Workplane = workplane
            };

            return true;
        }

        /// <summary>
        /// Returns null for unsupported curves; otherwise it sets the identity, unit and metadata
        /// on the curve built by TryToDomainCurve.
        /// </summary>
        public static DomainCurve? ToDomainCurve(
            this Curve curve,
            UnitSettings units,
            Guid objectId,
            Guid? parentObjectId,
            Dictionary<string, string> properties,
            DomainExternalProperties externalProperties,
            string? name = default,
            DomainWorkplane? workplane = default,
            DomainReferenceGeometry? referenceGeometry = default)
        {
            if (!curve.TryToDomainCurve(units, out var domainCurve, workplane) || domainCurve is null)
            {
                return null;
            }

            domainCurve.ObjectId = objectId;
            domainCurve.ParentObjectId = parentObjectId;
            domainCurve.Properties = properties;
            domainCurve.Unit = units.TargetUnit;
            domainCurve.ExternalProperties = externalProperties;
            domainCurve.Name = name;
            domainCurve.ReferenceGeometry = referenceGeometry;

            return domainCurve;
        }

        /// <summary>
        /// Prefers one exact segment and falls back to tessellated line segments. The result can be
        /// empty when tessellation gives fewer than two points or every segment is rejected by the
        /// builder.
        /// </summary>
        public static IReadOnlyList<DomainCurveGeometry> ToDomainBoundaryCurves(this Curve curve, double scale)
        {
            curve.ThrowIfNull(nameof(curve));

            return curve.TryConvertCurveGeometry(scale, out var domainCurve) && domainCurve is not null
                ? new[] { domainCurve }
                : curve.TessellateToLineGeometries(scale);
        }

        /// <summary>
        /// Needs a supported host kind, at least one usable profile loop and a finite positive type
        /// thickness, or it returns null. The workplane is the identity XY plane, so profile
        /// coordinates are used as they come from Revit, scaled. A loop that converts to no
        /// geometry makes the whole slab null.
        /// </summary>
        public static DomainBoundarySlab? ToBoundarySlab(this HostObject host, double scale)
        {
            if (!host.TryGetFlipExtrudeDirection(out var flipExtrudeDirection) ||
                !host.TryGetProfile(out var loops) ||
                !host.TryGetThickness(out var thickness))
            {
                return null;
            }

            var profile = new List<IReadOnlyList<DomainCurveGeometry>>();
            // Non-null here because TryGetProfile returned true.
            foreach (var loop in loops!)
            {
                var geometries = new List<DomainCurveGeometry>();
                foreach (var curve in loop)
                {
                    geometries.AddRange(curve.ToDomainBoundaryCurves(scale));
                }

                if (geometries.Count == 0)
                {
                    return null;
                }

                profile.Add(geometries);
            }

            return new DomainBoundarySlab
            {
                FlipExtrudeDirection = flipExtrudeDirection,
                Workplane = new DomainWorkplane
                {
                    Origin = new DomainPoint3D(0, 0, 0),
                    Normal = new DomainPoint3D(0, 0, 1),
                    XAxis = new DomainPoint3D(1, 0, 0),
                    YAxis = new DomainPoint3D(0, 1, 0)
                },
                Profile = profile,
                ThicknessMeters = thickness * scale,
                BaseOffsetMeters = host.GetBaseOffset() * scale
            };
        }

        /// <summary>
        /// Floors extrude without flipping, while ceilings and roofs flip; any other host is
        /// unsupported and makes ToBoundarySlab return null.
        /// </summary>
        private static bool TryGetFlipExtrudeDirection(this HostObject host, out bool flipExtrudeDirection)
        {
            if (host is Floor)
            {
                flipExtrudeDirection = false;
                return true;
            }

            if (host is Ceiling or RoofBase)
            {
                flipExtrudeDirection = true;
                return true;
            }

            flipExtrudeDirection = false;
            return false;
        }

        /// <summary>
        /// Collects loops from every sketch that depends on the host. Empty loops, loops whose
        /// cantilever offset fails, and loops that are not closed and level are skipped. On success
        /// the largest loop is moved to index 0 and the rest keep their order.
        /// </summary>
        private static bool TryGetProfile(this HostObject host, out IReadOnlyList<IReadOnlyList<Curve>>? profile)
        {
            profile = null;
            var loops = new List<IReadOnlyList<Curve>>();
            foreach (var elementId in host.GetDependentElements(new ElementClassFilter(typeof(Sketch))))
            {
                if (host.Document.GetElement(elementId) is not Sketch sketch)
                {
                    continue;
                }

                for (var i = 0; i < sketch.Profile.Size; i++)
                {
                    var sketchLoop = sketch.Profile[i]
                        .Cast<Curve>()
                        .ToList();
                    if (sketchLoop.Count == 0 ||
                        !host.TryApplyConcreteCantilever(sketchLoop, out var loop) ||
                        !loop!.IsHorizontalClosedLoop())
                    {
                        continue;
                    }

                    loops.Add(loop!);
                }
            }

            if (loops.Count == 0)
            {
                return false;
            }

            // Because the comparison is strict, the first of several equally large loops wins. For
            // example, areas [4, 10, 1] reorder to [10, 4, 1].
            var largestIndex = 0;
            var largestArea = loops[0].LoopArea();
            for (var i = 1; i < loops.Count; i++)
            {
                var area = loops[i].LoopArea();
                if (area > largestArea)
                {
                    largestIndex = i;
                    largestArea = area;
                }
            }

            if (largestIndex != 0)
            {
                var preferred = loops[largestIndex];
                loops.RemoveAt(largestIndex);
                loops.Insert(0, preferred);
            }

            profile = loops;
            return true;
        }

        /// <summary>
        /// Shoelace sum over each curve's tessellated XY points. Consecutive curves share
        /// endpoints, so the joins add nothing. A unit square gives 2, which is twice its area;
        /// that is enough because the value is only compared.
        /// </summary>
        private static double LoopArea(this IReadOnlyList<Curve> loop)
        {
            var twiceArea = 0.0;
            foreach (var curve in loop)
            {
                var points = curve.Tessellate();
                for (var i = 1; i < points.Count; i++)
                {
                    twiceArea += (points[i - 1].X * points[i].Y) - (points[i].X * points[i - 1].Y);
                }
            }
            return Math.Abs(twiceArea);
        }

        /// <summary>
        /// Non-floor hosts pass through unchanged. For floors, each edge gets its cantilever. A NaN
        /// or infinite value rejects the loop, and all values within tolerance keep it unchanged.
        /// Otherwise the edges are offset, and Revit argument or operation errors during the offset
        /// also reject the loop.
        /// </summary>
        private static bool TryApplyConcreteCantilever(
            this HostObject host,
            IReadOnlyList<Curve> sketch,
            out IReadOnlyList<Curve>? profile)
        {
            profile = sketch;
            if (host is not Floor floor)
            {
                return true;
            }

            var cantilevers = new double[sketch.Count];
            var hasOffset = false;
            for (var i = 0; i < sketch.Count; i++)
            {
                cantilevers[i] = floor.GetConcreteCantilever(sketch[i]);
                if (double.IsNaN(cantilevers[i]) || double.IsInfinity(cantilevers[i]))
                {
                    return false;
                }

                if (Math.Abs(cantilevers[i]) > CoordinateToleranceFeet)
                {
                    hasOffset = true;
                }
            }

            if (!hasOffset)
            {
                return true;
            }

            try
            {
                return sketch.TryOffsetProfile(cantilevers, out profile);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                return false;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the dependent curve element lying on this edge, in either direction, and reads its
        /// cantilever parameter. A missing parameter or no matching element gives 0.
        /// </summary>
        private static double GetConcreteCantilever(this Floor floor, Curve profileCurve)
        {
            foreach (var elementId in floor.GetDependentElements(new ElementClassFilter(typeof(CurveElement))))
            {
                if (floor.Document.GetElement(elementId) is CurveElement dependent &&
                    dependent.GeometryCurve is not null &&
                    dependent.GeometryCurve.SameUndirectedEdge(profileCurve))
                {
                    // The yellow support-line parameter is the concrete cantilever along the slab edge normal.
                    return dependent.get_Parameter((BuiltInParameter)(-1006014))?.AsDouble() ?? 0.0;
                }
            }

            return 0.0;
        }

        /// <summary>
        /// Compares endpoints only, so an arc and its chord with the same ends count as the same
        /// edge.
        /// </summary>
        private static bool SameUndirectedEdge(this Curve left, Curve right)
        {
            var leftStart = left.GetEndPoint(0);
            var leftEnd = left.GetEndPoint(1);
            var rightStart = right.GetEndPoint(0);
            var rightEnd = right.GetEndPoint(1);
            var sameDirection = leftStart.DistanceTo(rightStart) <= CoordinateToleranceFeet &&
                                leftEnd.DistanceTo(rightEnd) <= CoordinateToleranceFeet;
            var reversedDirection = leftStart.DistanceTo(rightEnd) <= CoordinateToleranceFeet &&
                                    leftEnd.DistanceTo(rightStart) <= CoordinateToleranceFeet;
            return sameDirection || reversedDirection;
        }

        /// <summary>
        /// Offsets each edge by its cantilever, then re-trims every edge between its corners with
        /// the previous and next edge. On failure the out value is the original sketch but the
        /// result is false.
        /// </summary>
        private static bool TryOffsetProfile(
            this IReadOnlyList<Curve> sketch,
            IReadOnlyList<double> cantilevers,
            out IReadOnlyList<Curve>? profile)
        {
            profile = sketch;
            // Flipping the sign with the winding makes the same cantilever value move an edge to
            // the same side of the loop, whichever way the loop runs.
            var outsideDirection = sketch.IsCounterClockwise() ? 1 : -1;
            var elevation = sketch[0].GetEndPoint(0).Z;
            var offsets = new Curve[sketch.Count];
            for (var i = 0; i < sketch.Count; i++)
            {
                var signedOffset = outsideDirection * cantilevers[i];
                offsets[i] = Math.Abs(signedOffset) <= CoordinateToleranceFeet
                    ? sketch[i].Clone()
                    : sketch[i].CreateOffset(signedOffset, XYZ.BasisZ);
            }

            var rebound = new List<Curve>(sketch.Count);
            for (var i = 0; i < offsets.Length; i++)
            {
                // Indices wrap around, so with four edges, edge 0 pairs with edge 3 before it and
                // edge 1 after it.
                var previous = offsets[(i + offsets.Length - 1) % offsets.Length];
                var current = offsets[i];
                var next = offsets[(i + 1) % offsets.Length];
                if (!previous.TryGetOffsetCorner(current, current.GetEndPoint(0), elevation, out var start) ||
                    !current.TryGetOffsetCorner(next, current.GetEndPoint(1), elevation, out var end) ||
                    !current.TryRebindOffsetCurve(start!, end!, out var reboundCurve))
                {
                    return false;
                }

                rebound.Add(reboundCurve!);
            }

            profile = rebound;
            return true;
        }

        /// <summary>
        /// Positive signed shoelace area in XY means the loop runs counter-clockwise when viewed
        /// from +Z.
        /// </summary>
        private static bool IsCounterClockwise(this IReadOnlyList<Curve> curves)
        {
            var twiceArea = 0.0;
            foreach (var curve in curves)
            {
                var points = curve.Tessellate();
                for (var i = 1; i < points.Count; i++)
                {
                    var previous = points[i - 1];
                    var current = points[i];
                    twiceArea += (previous.X * current.Y) - (current.X * previous.Y);
                }
            }
            return twiceArea > 0;
        }

        /// <summary>
        /// Extends unbound copies of both curves so that offset edges which no longer touch can
        /// still meet. Where the lines intersect several times, as an arc and a line can, the
        /// intersection nearest the hint is used. If they never meet, for example two parallel
        /// offsets, the corner is accepted only when the curves already join at the hint.
        /// </summary>
        private static bool TryGetOffsetCorner(
            this Curve previous,
            Curve current,
            XYZ hint,
            double elevation,
            out XYZ? corner)
        {
            corner = hint;
            var first = previous.Clone();
            var second = current.Clone();
            first.MakeUnbound();
            second.MakeUnbound();
            var intersections = first.GetIntersectionPoints(second);
            if (intersections.Count == 0)
            {
                return previous.GetEndPoint(1).DistanceTo(current.GetEndPoint(0)) <= CoordinateToleranceFeet;
            }

            var closestDistance = double.MaxValue;
            foreach (var candidate in intersections)
            {
                var distance = candidate.DistanceTo(hint);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    corner = candidate;
                }
            }

            // Floor corners are horizontal slab-space points, so preserve the planar intersection while
            // keeping the loop's original elevation for every vertex.
            corner = new XYZ(corner!.X, corner.Y, elevation);
            return true;
        }

        /// <summary>
        /// Only an Overlap result yields points; any other result, or a null array, returns an
        /// empty list, which callers treat as no intersection.
        /// </summary>
        private static List<XYZ> GetIntersectionPoints(this Curve first, Curve second)
        {
            if (first.Intersect(second, out IntersectionResultArray intersections) != SetComparisonResult.Overlap || intersections is null)
            {
                return new List<XYZ>();
            }

            var points = new List<XYZ>(intersections.Size);
            for (var i = 0; i < intersections.Size; i++)
            {
                points.Add(intersections[i].XYZPoint);
            }

            return points;
        }

        /// <summary>
        /// A zero-length span or a curve that is not a Line or Arc returns false with the source
        /// curve, and that rejects the whole offset loop.
        /// </summary>
        private static bool TryRebindOffsetCurve(this Curve source, XYZ start, XYZ end, out Curve? rebound)
        {
            if (start.DistanceTo(end) <= CoordinateToleranceFeet || source is not (Line or Arc))
            {
                rebound = source;
                return false;
            }

            if (source is Line)
            {
                rebound = Line.CreateBound(start, end);
                return true;
            }

            // Arcs need midpoint sampling; the end points alone can describe either the minor or major arc.
            var arc = (Arc)source;
            var midpoint = arc.Evaluate(0.5, true);
            // The midpoint Z is forced to start.Z so all three points lie at the loop's elevation.
            rebound = Arc.Create(start, end, new XYZ(midpoint.X, midpoint.Y, start.Z));
            return true;
        }

        /// <summary>
        /// Every endpoint must sit at the first curve's start elevation within tolerance, and each
        /// curve's end must meet the next curve's start, wrapping to the first. A one-curve loop
        /// therefore must end where it starts.
        /// </summary>
        private static bool IsHorizontalClosedLoop(this IReadOnlyList<Curve> curves)
        {
            var elevation = curves[0].GetEndPoint(0).Z;
            for (var i = 0; i < curves.Count; i++)
            {
                var curve = curves[i];
                var start = curve.GetEndPoint(0);
                var end = curve.GetEndPoint(1);
                var next = curves[(i + 1) % curves.Count].GetEndPoint(0);
                if (Math.Abs(start.Z - elevation) > CoordinateToleranceFeet ||
                    Math.Abs(end.Z - elevation) > CoordinateToleranceFeet ||
                    !end.IsAlmostEqualTo(next))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Thickness comes from the host's type element, not the instance; a missing type or a
        /// non-host type gives false.
        /// </summary>
        private static bool TryGetThickness(this HostObject host, out double thickness)
        {
            thickness = 0;
            return host.Document.GetElement(host.GetTypeId()) is HostObjAttributes attributes &&
                   attributes.TryGetTypeThickness(out thickness);
        }

        /// <summary>
        /// Uses the compound structure's total width and accepts only a finite value above zero.
        /// </summary>
        private static bool TryGetTypeThickness(this HostObjAttributes attributes, out double thickness)
        {
            thickness= 0;
            var compoundStructure = attributes.GetCompoundStructure();
            if (compoundStructure is null)
            {
                return false;
            }

            thickness = compoundStructure.GetWidth();
            return thickness > 0 && !double.IsNaN(thickness) && !double.IsInfinity(thickness);
        }

        private static double GetBaseOffset(this HostObject host)
        {
            // Reads the offset-above-level parameter for the host kind. Other hosts, or a missing
            // parameter, give 0.
            var parameter = host switch
            {
                Floor => BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM,
                Ceiling => BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM,
                RoofBase => BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM,
                _ => BuiltInParameter.INVALID
            };

            var baseOffset = parameter != BuiltInParameter.INVALID
                ? host.get_Parameter(parameter)?.AsDouble() ?? 0
                : 0;

            if (host is FootPrintRoof roof)
            {
                // Revit exposes FootPrintRoof as a required level plus an extrusion start offset.
                // Local roof profile curves are relative to the required level.
                return baseOffset + roof.GetSharedEdgeOffset();
            }

            return baseOffset;
        }

        /// <summary>
        /// Returns the one offset that all footprint profile curves share. For example, [2, 2, 2]
        /// gives 2, but [2, 2, 3], any NaN or infinite value, or no curves at all give 0.
        /// </summary>
        private static double GetSharedEdgeOffset(this FootPrintRoof roof)
        {
            double? sharedOffset = null;
            foreach (ModelCurveArray profile in roof.GetProfiles())
            {
                foreach (ModelCurve curve in profile)
                {
                    var offset = roof.get_Offset(curve);
                    if (double.IsNaN(offset) || double.IsInfinity(offset))
                    {
                        return 0;
                    }

                    if (sharedOffset is null)
                    {
                        sharedOffset = offset;
                    }
                    else if (Math.Abs(sharedOffset.Value - offset) > CoordinateToleranceFeet)
                    {
                        // This bridge only supports roof planes with one shared sloped-edge level.
                        return 0;
                    }
                }
            }

            return sharedOffset ?? 0;
        }

        // Get the boundary points
        private static DomainPoint3D[]? GetCurvePoints(Curve curve, UnitSettings units)
        {
            if (curve is Line line)
            {
                if (!line.IsBound)
                {
                    throw new ConversionException("Line is unbound.");
                }

                return new[] { line.GetEndPoint(0).ToDomainPoint(units.ToAlmetiaScale), line.GetEndPoint(1).ToDomainPoint(units.ToAlmetiaScale) };
            }

            var revitPoints = curve.Tessellate();
            if (revitPoints.Count < 2)
            {
                throw new ConversionException("Curve has less than 2 points.");
            }

            var points = new DomainPoint3D[revitPoints.Count];
            for (var i = 0; i < revitPoints.Count; i++)
            {
                points[i] = revitPoints[i].ToDomainPoint(units.ToAlmetiaScale);
            }

            return points;
        }


        /// <summary>
        /// The invariant culture keeps the digits free of culture-specific formatting.
        /// </summary>
        private static string ToExternalId(long elementId, Guid assetId) => $"{assetId}-{elementId.ToString(CultureInfo.InvariantCulture)}";

        /// <summary>
        /// When the first incoming point equals the chain's last point within tolerance, it is
        /// skipped and the index stays -1, because a joined segment is not reversible. A segment
        /// that starts apart records where it begins. For example, chain [A, B] plus [B, C] gives
        /// [A, B, C] with -1, while plus [D, E] gives [A, B, D, E] with 2.
        /// </summary>
        private static void AddPoints(List<DomainPoint3D> boundaryPoints, IEnumerable<DomainPoint3D> linePoints, double tolerance, out int reversableSegmentIndex)
        {
            var firstSegment = true;
            reversableSegmentIndex = -1;

            foreach (var p in linePoints)
            {
                if (firstSegment && boundaryPoints.Count > 0 && boundaryPoints.Last().IsEqualTo(p, tolerance))
                {
                    firstSegment = false;
                    continue;
                }

                if (firstSegment)
                {
                    reversableSegmentIndex = boundaryPoints.Count;
                }

                boundaryPoints.Add(p);
                firstSegment = false;
            }
        }

        /// <summary>
        /// Reverses the incoming points when their end is nearer the chain end than their start. If
        /// neither end is near, but one end touches the start of the last free segment, that
        /// segment is reversed first. For example, with chain [A, B] at index 0 and incoming [C,
        /// A], the chain becomes [B, A], the input becomes [A, C], and AddPoints produces [B, A,
        /// C].
        /// </summary>
        private static void CheckOrientationByDistance(List<DomainPoint3D> boundaryPoints, DomainPoint3D[] pointsToAdd, double tolerance, int reversableSegmentStart)
        {
            if (boundaryPoints.Count < 2)
            {
                return;
            }

            var d1 = boundaryPoints[boundaryPoints.Count - 1].DistanceSquared(pointsToAdd[0]); // segment start
            var d2 = boundaryPoints[boundaryPoints.Count - 1].DistanceSquared(pointsToAdd[pointsToAdd.Length - 1]); // segment end

            if (Math.Min(d1, d2) >= (tolerance * tolerance) && reversableSegmentStart >= 0)
            {
                var d3 = boundaryPoints[reversableSegmentStart].DistanceSquared(pointsToAdd[0]); // segment start
                var d4 = boundaryPoints[reversableSegmentStart].DistanceSquared(pointsToAdd[pointsToAdd.Length - 1]); // segment end

                if (Math.Min(d3, d4) < (tolerance * tolerance))
                {
                    d1 = d3;
                    d2 = d4;
                    boundaryPoints.Reverse(reversableSegmentStart, boundaryPoints.Count - reversableSegmentStart);
                }
            }

            if (d2 < d1)
            {
                Array.Reverse(pointsToAdd);
            }
        }

        /// <summary>
        /// Reverses the points only when the curve's start parameter is larger than its end
        /// parameter; distance to the chain is not considered.
        /// </summary>
        private static void CheckOrientationByParameter(Curve curve, DomainPoint3D[] pointsToAdd)
        {
            var startParam = curve.GetEndParameter(0);
            var endParam = curve.GetEndParameter(1);

            if (startParam > endParam)
            {
                Array.Reverse(pointsToAdd);
            }
        }

        /// <summary>
        /// The builder may return null, which the dispatcher treats as an unsupported curve.
        /// </summary>
        private static DomainLineGeometry? ConvertAnalyticLine(Line line, double scale)
        {
            var start = line.GetEndPoint(0);
            var end = line.GetEndPoint(1);
            return DomainCurveGeometryBuilder.CreateLineGeometry(
                new DomainPoint3D(start.X * scale, start.Y * scale, start.Z * scale),
                new DomainPoint3D(end.X * scale, end.Y * scale, end.Z * scale));
        }

        /// <summary>
        /// An unbound arc is a full circle, so its sweep is set to run from 0 to 2π.
        /// </summary>
        private static DomainArcGeometry? ConvertFullCircle(Arc arc, double scale)
        {
            return DomainCurveGeometryBuilder.CreateArcGeometry(
                arc.Center.ToScaledPoint3D(scale),
                arc.Normal.ToVector3D(),
                arc.XDirection.ToVector3D(),
                arc.Radius * scale,
                startParameter: 0.0,
                endParameter: TwoPi);
        }

        private static DomainArcGeometry? ConvertAnalyticArc(Arc arc, double scale)
        {
            double startParam = arc.GetEndParameter(0);
            double endParam = arc.GetEndParameter(1);
            var delta = endParam - startParam;

            if (delta <= 0 || delta >= TwoPi)
            {
                return default;
            }

            return DomainCurveGeometryBuilder.CreateArcGeometry(
                arc.Center.ToScaledPoint3D(scale),
                arc.Normal.ToVector3D(),
                arc.XDirection.ToVector3D(),
                arc.Radius * scale,
                startParameter: startParam,
                endParameter: endParam);
        }

        /// <summary>
        /// The radii are scaled, but the three direction vectors are not.
        /// </summary>
        private static DomainEllipseGeometry? ConvertFullEllipse(Ellipse ellipse, double scale)
        {
            return DomainCurveGeometryBuilder.CreateEllipseGeometry(
                ellipse.Center.ToScaledPoint3D(scale),
                ellipse.Normal.ToVector3D(),
                ellipse.XDirection.ToVector3D(),
                ellipse.YDirection.ToVector3D(),
                ellipse.RadiusX * scale,
                ellipse.RadiusY * scale,
                startParameter: 0.0,
                endParameter: TwoPi);
        }

        private static DomainEllipseGeometry? ConvertAnalyticEllipse(Ellipse ellipse, double scale)
        {
            double startParam = ellipse.GetEndParameter(0);
            double endParam = ellipse.GetEndParameter(1);
            var delta = endParam - startParam;

            if (delta <= 0 || delta >= TwoPi)
            {
                return default;
            }

            return DomainCurveGeometryBuilder.CreateEllipseGeometry(
                ellipse.Center.ToScaledPoint3D(scale),
                ellipse.Normal.ToVector3D(),
                ellipse.XDirection.ToVector3D(),
                ellipse.YDirection.ToVector3D(),
                ellipse.RadiusX * scale,
                ellipse.RadiusY * scale,
                startParameter: startParam,
                endParameter: endParam);
        }

        /// <summary>
        /// Order is degree plus one, so a cubic gives 4. Only the control points are scaled; knots
        /// and weights are copied as they are, and weights stay null for non-rational splines. No
        /// control points, or a degree below 1, returns null.
        /// </summary>
        private static DomainNurbsGeometry? ConvertNurbs(NurbSpline nurbSpline, double scale)
        {
            var controlPoints = nurbSpline.CtrlPoints;

            if (controlPoints is null || controlPoints.Count == 0 || nurbSpline.Degree < 1)
            {
                return default;
            }

            var points = new List<DomainPoint3D>(controlPoints.Count);
            controlPoints.ForEach(point => points.Add(point.ToScaledPoint3D(scale)));

            var knots = new List<double>(nurbSpline.Knots.Size);
            for (int i = 0; i < nurbSpline.Knots.Size; i++)
            {
                knots.Add(nurbSpline.Knots[i]);
            }

            List<double>? weights = default;
            if (nurbSpline.isRational)
            {
                weights = new List<double>(nurbSpline.Weights.Size);
                for (int i = 0; i < nurbSpline.Weights.Size; i++)
                {
                    weights.Add(nurbSpline.Weights[i]);
                }
            }

            return DomainCurveGeometryBuilder.CreateNurbsGeometry(
                (uint)(nurbSpline.Degree + 1),
                points,
                knots,
                weights,
                startParameter: nurbSpline.GetEndParameter(0),
                endParameter: nurbSpline.GetEndParameter(1));
        }

        private static DomainCurveGeometry? ConvertHermite(HermiteSpline hermiteSpline, double scale)
        {
            var curve = NurbSpline.CreateCurve(hermiteSpline);
            // Converts the spline to a NURBS form and sends it back through the dispatcher. If the
            // result is still a HermiteSpline it returns null, because dispatching it again would
            // call this method again.
            return curve is HermiteSpline ? default : curve.TryConvertCurveGeometry(scale, out var geometry) ? geometry : default;
        }

        /// <summary>
        /// For positions: multiplies every coordinate by the scale.
        /// </summary>
        private static DomainPoint3D ToScaledPoint3D(this XYZ point, double scale)
            => new(point.X * scale, point.Y * scale, point.Z * scale);

        /// <summary>
        /// For directions: copies the components unchanged, because scaling would change their
        /// length.
        /// </summary>
        private static DomainPoint3D ToVector3D(this XYZ vector)
            => new(vector.X, vector.Y, vector.Z);

        private static bool TryConvertCurveGeometry(this Curve curve, double scale, out DomainCurveGeometry? geometry)
        {

            // Arcs and ellipses go to the full-curve converters when unbound and the partial ones
            // when bound. Any other curve subtype gives null.
            geometry = curve switch
            {
                Line line => ConvertAnalyticLine(line, scale),
                Arc arc => curve.IsBound ? ConvertAnalyticArc(arc, scale) : ConvertFullCircle(arc, scale),
                Ellipse ellipse => curve.IsBound ? ConvertAnalyticEllipse(ellipse, scale) : ConvertFullEllipse(ellipse, scale),
                NurbSpline nurbSpline => ConvertNurbs(nurbSpline, scale),
                HermiteSpline hermiteSpline => ConvertHermite(hermiteSpline, scale),
                _ => null
            };

            return geometry is not null;
        }

        /// <summary>
        /// Turns n tessellated points into at most n − 1 scaled line segments. Segments the builder
        /// rejects are dropped, and fewer than two points give an empty array.
        /// </summary>
        private static IReadOnlyList<DomainCurveGeometry> TessellateToLineGeometries(this Curve curve, double scale)
        {
            var points = curve.Tessellate();

            if (points.Count < 2)
            {
                return Array.Empty<DomainCurveGeometry>();
            }

            var geometries = new List<DomainCurveGeometry>(points.Count - 1);
            for (var i = 0; i < points.Count - 1; i++)
            {
                var segment = DomainCurveGeometryBuilder.CreateLineGeometry(
                    points[i].ToScaledPoint3D(scale),
                    points[i + 1].ToScaledPoint3D(scale));

                if (segment is not null)
                {
                    geometries.Add(segment);
                }
            }

            return geometries;
        }
    }
}
