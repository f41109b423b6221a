/*
 * Converts MEP curves, rebar, fabric sheets, rebar in system and trusses. It tries a mesh export
 * first and falls back to the element's curves only when the export reports empty geometry. In the
 * curve fallback, Zalsavex 2 tries a single analytic curve with a workplane derived from the
 * curve's tangent frame. If that is declined, it drops to the Zalsavex 1 line or polyline
 * conversion. Both curve paths end in BuildCurveConversionResult. Duct and flex duct outputs on
 * every path receive line-based reference geometry when IsZalsavex2 is set.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Domain.Data.Reference;
using Zalsavex.Plugin.Core.Domain.Geometry;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Zalsavex.Plugin.Revit.Conversions.Converters
{
    /// <summary>
    /// Converts MEP curves, rebar, fabric sheets and trusses to meshes. When no mesh exists, it
    /// falls back to curves: an analytic curve for a single segment in Zalsavex 2, or else a line or
    /// polyline.
    /// </summary>
    internal class RevitElementToMeshOrCurveConverter : MainThreadConverterBase<RevitElementConversion>
    {
        private readonly ILogger logger;

        public RevitElementToMeshOrCurveConverter(IMainThreadDispatcher mainThreadDispatcher, ILogger<RevitElementToMeshOrCurveConverter> logger) : base(mainThreadDispatcher, logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// The type test runs only when the base check passes, and its result replaces the base
        /// result.
        /// </summary>
        protected override bool CanConvert(RevitElementConversion pendingConversion)
        {
            var result = base.CanConvert(pendingConversion);

            if (result)
            {
                var element = pendingConversion.Element;

                result = element
                    is MEPCurve
                    or Autodesk.Revit.DB.Structure.Rebar
                    or Autodesk.Revit.DB.Structure.FabricSheet
                    or Autodesk.Revit.DB.Structure.RebarInSystem
                    or Autodesk.Revit.DB.Structure.Truss;
            }

            return result;
        }

        protected override IConversionResult ConvertCallback(RevitElementConversion pendingConversion)
        {
            var element = pendingConversion.Element;
            var convOptions = pendingConversion.ConversionOptions;
            // External properties are computed once, up front, because both the mesh path and the
            // curve fallback need them.
            var externalProperties = GetExternalProperties(element, pendingConversion.Version, logger);

            try
            {
                var meshes = ElementExporter.Export(
                                 element,
                                 pendingConversion.ZalsavexId,
                                 pendingConversion.ZalsavexParentId,
                                 convOptions.GeometryCache,
                                 convOptions.Units,
                                 convOptions.MeshQuality,
                                 false,
                                 externalProperties,
                                 convOptions.PublishingView,
                                 logger,
                                 null,
                                 true);

                // References are attached before the parent model is assigned, the same order
                // BuildCurveConversionResult uses.
                TryAssignLineBasedReferences(meshes, element, convOptions);
                foreach (var mesh in meshes) convOptions.AssignParentModel(mesh);
                return new RevitElementConversionResult(
                    pendingConversion.OrderNumber,
                    element,
                    new DomainObjects(meshes),
                    pendingConversion.ChangeType);
            }
            catch (EmptyGeometryException)
            {
                //Empty geometry is expected, does not require logging 
            }

            var elementId = element.Id;
            List<Curve> curves;
            try
            {
                // A null geometry element is turned into EmptyGeometryException. OfType keeps only
                // curves that sit directly in the geometry element, so solids and nested instances
                // are ignored.
                curves = (convOptions.GeometryCache.GeometryElement(element) ?? throw new EmptyGeometryException(elementId.ToString()))
                           .OfType<Curve>()
                           .ToList();
            }
            catch (System.Runtime.InteropServices.SEHException seEx)
            {
                logger.LogWarning(seEx, "SEHException occurred when accessing geometry for Element {ElementId} during curve fallback. This may indicate corrupted geometry data. Skipping conversion.", elementId);
                throw new EmptyGeometryException(elementId.ToString());
            }

            // This check guarantees that the curve paths below always receive at least one curve,
            // so curves[0] is valid.
            if (curves.Count == 0)
                throw new EmptyGeometryException(elementId.ToString());

            var properties = element.GetAllParameters(logger, true);

            // If the Zalsavex 2 path declines, the Zalsavex 1 path is still used, so a curve element
            // never fails just because it is not analytic.
            if (convOptions.IsZalsavex2
                && TryConvertCurveAsZalsavex2(pendingConversion, element, curves, properties, externalProperties, out var zalsavex2Result))
                return zalsavex2Result;

            return ConvertCurveAsZalsavex1(pendingConversion, element, curves, properties, externalProperties);
        }

        private bool TryConvertCurveAsZalsavex2(
            RevitElementConversion pendingConversion,
            Element element,
            List<Curve> curves,
            Dictionary<string, string> properties,
            DomainExternalProperties externalProperties,
            out IConversionResult result)
        {
            if (curves.Count == 1)
            {
                var curve = curves[0];
                var curveWorkplane = TryGetWorldCurveWorkplane(curve, pendingConversion.ConversionOptions.Units);

                // Endpoints are logged in raw Revit internal units, which the message labels ft.
                // The workplane origin is logged after scaling, which the message labels m.
                logger.LogDebug(
                    "Element {ElementId} ({ElementType}) Zalsavex2 curve path: type={CurveType}, workplane={WorkplaneStatus}, " +
                    "start=({Sx:F4},{Sy:F4},{Sz:F4}) ft, end=({Ex:F4},{Ey:F4},{Ez:F4}) ft.",
                    element.Id,
                    element.GetType().Name,
                    curve.GetType().Name,
                    curveWorkplane is null ? "null" : $"Origin=({curveWorkplane.Origin.X:F4},{curveWorkplane.Origin.Y:F4},{curveWorkplane.Origin.Z:F4}) m Normal=({curveWorkplane.Normal.X:F4},{curveWorkplane.Normal.Y:F4},{curveWorkplane.Normal.Z:F4})",
                    curve.GetEndPoint(0).X,
                    curve.GetEndPoint(0).Y,
                    curve.GetEndPoint(0).Z,
                    curve.GetEndPoint(1).X,
                    curve.GetEndPoint(1).Y,
                    curve.GetEndPoint(1).Z);

                var domainCurve = curve.ToDomainCurve(
                    pendingConversion.ConversionOptions.Units,
                    pendingConversion.ZalsavexId,
                    new(pendingConversion.ConversionOptions.DocumentAssetId),
                    properties,
                    externalProperties,
                    element.GetZalsavexDisplayName(),
                    workplane: curveWorkplane);

                if (domainCurve is not null)
                {
                    result = BuildCurveConversionResult(pendingConversion, element, domainCurve);
                    return true;
                }

                logger.LogDebug(
                    "Element {ElementId} ({ElementType}) single-segment {CurveType} not supported by analytic " +
                    "converter; falling back to Zalsavex 1.0 path.",
                    element.Id,
                    element.GetType().Name,
                    curve.GetType().Name);
            }
            else
            {
                logger.LogDebug(
                    "Element {ElementId} ({ElementType}) has {Count} curve segments; multi-segment Zalsavex 2.0 export not yet supported, falling back to Zalsavex 1.0 path.",
                    element.Id,
                    element.GetType().Name,
                    curves.Count);
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Builds a <see cref="DomainWorkplane"/> representing the world-space tangent frame of a Revit
        /// <paramref name="curve"/> at its start point. <c>Origin</c> is the curve's start point and
        /// <c>XAxis</c> is the unit tangent at the start. <c>YAxis</c> and <c>Normal</c> are
        /// chosen for orthonormality only.
        /// <para>
        /// The returned <c>Origin</c> is <b>scaled to meters</b> (via
        /// <see cref="UnitSettings.ToAlmetiaScale"/>); the basis vectors are unitless.
        /// Returns <c>null</c> when no frame can be derived.
        /// </para>
        /// </summary>
        private static DomainWorkplane TryGetWorldCurveWorkplane(Curve curve, UnitSettings units)
        {
            // The origin is taken from the start point before any scaling. It is multiplied by
            // ToAlmetiaScale only at the end.
            var startPoint = curve.GetEndPoint(0);
            var metersScale = units.ToAlmetiaScale;

            // With normalized parameters, 0.0 and 1.0 are the curve's start and end. BasisX of the
            // derivative transform is the first derivative, the tangent.
            var startTangent = curve.ComputeDerivatives(0.0, true).BasisX.Normalize();
            var endTangent = curve.ComputeDerivatives(1.0, true).BasisX.Normalize();

            // For an arc, the start tangent crossed with the direction towards the centre gives the
            // plane normal for any sweep. For a straight line the tangents are parallel and their
            // cross product is near zero.
            var principalNormal = curve is Arc
                ? startTangent.CrossProduct(curve.ComputeDerivatives(0.0, true).BasisY.Normalize())
                : startTangent.CrossProduct(endTangent);
            // Worked example, a line from (0,0,0) to (10,0,0): both tangents are (1,0,0), so their
            // cross product has zero length. The fallback BasisZ × (1,0,0) then gives (0,1,0).
            if (principalNormal.GetLength() < 1e-6)
            {
                // Degenerate: use a global Z or X axis as the surrogate binormal.
                principalNormal = XYZ.BasisZ.CrossProduct(startTangent);

                // A vertical tangent (0,0,1) makes BasisZ × tangent zero too. BasisX × (0,0,1)
                // then gives (0,-1,0).
                if (principalNormal.GetLength() < 1e-6)
                {
                    principalNormal = XYZ.BasisX.CrossProduct(startTangent);
                }
            }

            // This is reached only if every cross product collapsed, for example with a
            // zero-length tangent.
            if (principalNormal.GetLength() < 1e-9)
            {
                return null;
            }

            principalNormal = principalNormal.Normalize();

            // The principal normal is built by crossing with the start tangent, so it is
            // perpendicular to that tangent. This projection therefore normally leaves the tangent
            // itself. For the X-axis line above, yAxis is (1,0,0).
            var yAxis = startTangent - (startTangent.DotProduct(principalNormal) * principalNormal);

            if (yAxis.GetLength() < 1e-9)
            {
                // The end tangent is a second try, used when the start tangent projects to
                // nothing.
                yAxis = endTangent - (endTangent.DotProduct(principalNormal) * principalNormal);
            }

            if (yAxis.GetLength() < 1e-9)
            {
                return null;
            }

            yAxis = yAxis.Normalize();

            // For the X-axis line, (0,1,0) × (1,0,0) gives (0,0,-1). The workplane is then XAxis
            // (1,0,0), YAxis (0,0,-1) and Normal (0,1,0).
            var normal = principalNormal.CrossProduct(yAxis).Normalize();

            return new DomainWorkplane
            {
                Origin = new DomainPoint3D(
                    startPoint.X * metersScale,
                    startPoint.Y * metersScale,
                    startPoint.Z * metersScale),

                XAxis = new DomainPoint3D(yAxis.X, yAxis.Y, yAxis.Z),
                YAxis = new DomainPoint3D(normal.X, normal.Y, normal.Z),
                Normal = new DomainPoint3D(principalNormal.X, principalNormal.Y, principalNormal.Z),
            };
        }

        private IConversionResult ConvertCurveAsZalsavex1(
            RevitElementConversion pendingConversion,
            Element element,
            List<Curve> curves,
            Dictionary<string, string> properties,
            DomainExternalProperties externalProperties)
        {
            var convOptions = pendingConversion.ConversionOptions;
            var displayName = element.GetZalsavexDisplayName();

            // Several curves are merged into one polyline, and a single curve becomes a line or
            // polyline. Either way the element yields one domain object.
            DomainObject domainObject = curves.Count > 1
                ? curves.MergeCurvesToDomainPolyline(
                        convOptions.Units,
                        false,
                        pendingConversion.ZalsavexId,
                        new(convOptions.DocumentAssetId),
                        properties,
                        externalProperties,
                        displayName)
                : curves[0].ToDomainLineOrPolyline(
                        convOptions.Units,
                        pendingConversion.ZalsavexId,
                        new(convOptions.DocumentAssetId),
                        properties,
                        externalProperties,
                        displayName);

            return BuildCurveConversionResult(pendingConversion, element, domainObject);
        }

        /// <summary>
        /// This is the shared tail of both curve paths, so reference assignment and parent
        /// assignment happen the same way for every curve output.
        /// </summary>
        private IConversionResult BuildCurveConversionResult(
            RevitElementConversion pendingConversion,
            Element element,
            DomainObject domainObject)
        {
            var convOptions = pendingConversion.ConversionOptions;
            TryAssignLineBasedReferences(new[] { domainObject }, element, convOptions);
            convOptions.AssignParentModel(domainObject);

            return new RevitElementConversionResult(
                pendingConversion.OrderNumber,
                element,
                new DomainObjects(domainObject),
                pendingConversion.ChangeType);
        }

        // Gated by IsZalsavex2: ducts and flex ducts always carry reference geometry in Zalsavex 2.0.
        private void TryAssignLineBasedReferences(IEnumerable<DomainObject> domainObjects, Element element, Revit3DConversionOptions options)
        {
            bool shouldExport = options.IsZalsavex2
                && (element is Autodesk.Revit.DB.Mechanical.Duct or Autodesk.Revit.DB.Mechanical.FlexDuct);

            if (shouldExport is false)
                return;
            
            try
            {
                // A null reference geometry leaves the objects untouched. When it is not null, the
                // same instance is set on every object.
                var referenceGeometry = RevitLineBasedReferenceExporter.Export(element, options.Units, options.GeometryCache);
                if (referenceGeometry is null)
                    return;
                domainObjects.ForEach(o => o.ReferenceGeometry = referenceGeometry);
            }
            catch (Exception ex)
            {
                logger.LogWarning(
                    ex,
                    "Failed to export reference geometry for element {ElementId}.",
                    element.Id);
            }
        }
    }
}
