using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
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
using Parameter = Autodesk.Revit.DB.Parameter;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converter class for converting Revit elements into mesh or curve domain objects.
/// </summary>
internal class RevitElementToMeshOrCurveConverter : MainThreadConverterBase<RevitElementConversion>
{
	private readonly ILogger logger;

	public RevitElementToMeshOrCurveConverter(
		IMainThreadDispatcher mainThreadDispatcher,
		ILogger<RevitElementToMeshOrCurveConverter> logger
		) : base(mainThreadDispatcher, logger)
	{
		this.logger = logger;
	}

	/// <inheritdoc/>
	protected override bool CanConvert(RevitElementConversion pendingConversion)
	{
		var baseResult = base.CanConvert(pendingConversion);
		// Only these curve-capable types use this converter; everything else goes to other
		// converters.
		return baseResult && pendingConversion.Element is MEPCurve or Rebar or FabricSheet or RebarInSystem or Truss;
	}

	/// <inheritdoc/>
	protected override IConversionResult ConvertCallback(
		RevitElementConversion pendingConversion
	)
	{
		var element = pendingConversion.Element;
		var options = pendingConversion.ConversionOptions;
		var externalProperties = GetExternalProperties(element, pendingConversion.Version, logger);

		try
		{
			var meshes = ElementExporter.Export(
				element,
				pendingConversion.ZalsavexId,
				pendingConversion.ZalsavexParentId,
				options.GeometryCache,
				options.Units,
				options.MeshQuality,
				false,
				externalProperties,
				options.PublishingView,
				logger,
				null,
				true
			);
			// Reference geometry is attached before parent assignment, matching the curve path
			// below.
			TryAssignLineBasedReferences(meshes, element, options);
			foreach (var mesh in meshes)
			{
				options.AssignParentModel(mesh);
			}
			return new RevitElementConversionResult(
				pendingConversion.OrderNumber,
				element,
				new DomainObjects(meshes),
				pendingConversion.ChangeType
			);
		}
		catch (EmptyGeometryException)
		{
			// No mesh geometry; fall through and try to convert the element to curves.
		}

		var elementId = element.Id;

		List<Curve> curves;
		// The geometry can be null if Rebar is corrupted/invalid, leading to NRE or SEHException during access or processing
		try
		{
			// A null geometry element counts as empty; only direct curve members are kept, so
			// curves nested in instances are ignored.
			curves = (options.GeometryCache.GeometryElement(element) ?? throw new EmptyGeometryException(elementId.ToString())).OfType<Curve>().ToList();
		}
		catch (SEHException sehEx)
		{
			logger.LogWarning(sehEx, "SEHException occurred when accessing geometry for Element {ElementId} during curve fallback. This may indicate corrupted geometry data. Skipping conversion.", elementId);
			// The native fault is logged and reported as empty geometry so the element is skipped
			// instead of failing the run.
			throw new EmptyGeometryException(elementId.ToString());
		}

		if (curves.Count == 0)
		{
			throw new EmptyGeometryException(elementId.ToString());
		}

		var allParameters = element.GetAllParameters(this.logger, true);
		// When the Zalsavex 2 attempt declines, the same curves and parameters go down the Zalsavex 1
		// path, so nothing is converted twice.
		if (options.IsZalsavex2 && TryConvertCurveAsZalsavex2(
			pendingConversion,
			element,
			curves,
			allParameters,
			externalProperties,
			out var zalsavex2CurveResult))
		{
			return zalsavex2CurveResult;
		}

		return ConvertCurveAsZalsavex1(pendingConversion, element, curves, allParameters, externalProperties);
	}

	private bool TryConvertCurveAsZalsavex2(
		RevitElementConversion pendingConversion,
		Element element,
		List<Curve> curves,
		Dictionary<string, string> properties,
		DomainExternalProperties? externalProperties,
		out IConversionResult? result)
	{
		// Only a single segment can take the analytic path; two or more always fall back.
		if (curves.Count == 1)
		{
			var curve = curves[0];
			// The workplane may be null; the curve is still offered to the analytic converter with
			// it.
			var curveWorkplane = TryGetWorldCurveWorkplane(curve, pendingConversion.ConversionOptions.Units);
			logger.LogDebug(
				"Element {ElementId} ({ElementType}) Zalsavex2 curve path: type={CurveType}, workplane={WorkplaneStatus}, start=({Sx:F4},{Sy:F4},{Sz:F4}) ft, end=({Ex:F4},{Ey:F4},{Ez:F4}) ft.",
				element.Id,
				element.GetType().Name,
				curve.GetType().Name,
				curveWorkplane != null
					? $"Origin=({curveWorkplane.Origin.X:F4},{curveWorkplane.Origin.Y:F4},{curveWorkplane.Origin.Z:F4}) m " +
					  $"Normal=({curveWorkplane.Normal.X:F4},{curveWorkplane.Normal.Y:F4},{curveWorkplane.Normal.Z:F4})"
					: "null",
				curve.GetEndPoint(0).X, curve.GetEndPoint(0).Y, curve.GetEndPoint(0).Z,
				curve.GetEndPoint(1).X, curve.GetEndPoint(1).Y, curve.GetEndPoint(1).Z);

			// A null result means the curve type is not supported, which leads to the fallback.
			if (curve.ToDomainCurve(
					pendingConversion.ConversionOptions.Units,
					pendingConversion.ZalsavexId,
					pendingConversion.ConversionOptions.DocumentAssetId,
					properties,
					externalProperties,
					element.GetZalsavexDisplayName(),
					workplane: curveWorkplane) is { } domainCurve)
			{
				result = BuildCurveConversionResult(pendingConversion, element, domainCurve);
				return true;
			}

			logger.LogDebug(
				"Element {ElementId} ({ElementType}) single-segment {CurveType} not supported by analytic converter; falling back to Zalsavex 1.0 path.",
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
	/// Builds an orthonormal world workplane for the curve, with its origin at the curve start.
	/// The normal comes from the cross product of the start and end tangents (for an arc, of the
	/// start tangent and the start curvature direction); for a straight
	/// curve it is derived from world Z, then world X, crossed with the start tangent.
	/// </summary>
	private static DomainWorkplane? TryGetWorldCurveWorkplane(Curve curve, UnitSettings units)
	{
		// Derivatives are taken at normalized parameters 0 and 1, so this holds for any curve
		// parameter range.
		var origin = curve.GetEndPoint(0);
		var lengthScale = units.ToAlmetiaScale;
		var startTangent = curve.ComputeDerivatives(0, true).BasisX.Normalize();
		var endTangent = curve.ComputeDerivatives(1, true).BasisX.Normalize();
		// For an arc the start tangent crossed with the direction towards the centre is its plane
		// normal for any sweep; for a straight line the cross product of the end tangents is zero.
		var normal = curve is Arc
			? startTangent.CrossProduct(curve.ComputeDerivatives(0, true).BasisY.Normalize())
			: startTangent.CrossProduct(endTangent);

		if (normal.GetLength() < 1e-6)
		{
			// Start and end tangents are parallel, so derive the normal from the world axes instead.
			normal = XYZ.BasisZ.CrossProduct(startTangent);
			if (normal.GetLength() < 1e-6)
			{
				normal = XYZ.BasisX.CrossProduct(startTangent);
			}
		}

		// Returns null only when both fallbacks fail, which only a degenerate tangent can cause.
		if (normal.GetLength() < 1e-9)
		{
			return null;
		}

		normal = normal.Normalize();
		// Removes the part of the tangent along the normal so the x axis lies in the plane; the
		// end tangent is used if the start tangent is parallel to the normal.
		var xAxis = startTangent - startTangent.DotProduct(normal) * normal;
		if (xAxis.GetLength() < 1e-9)
		{
			xAxis = endTangent - endTangent.DotProduct(normal) * normal;
		}

		if (xAxis.GetLength() < 1e-9)
		{
			return null;
		}

		xAxis = xAxis.Normalize();
		// Normal × x gives a right-handed frame; normalizing again limits rounding drift.
		var yAxis = normal.CrossProduct(xAxis).Normalize();

		return new DomainWorkplane
		{
			Origin = new DomainPoint3D(origin.X * lengthScale, origin.Y * lengthScale, origin.Z * lengthScale),
			XAxis = new DomainPoint3D(xAxis.X, xAxis.Y, xAxis.Z),
			YAxis = new DomainPoint3D(yAxis.X, yAxis.Y, yAxis.Z),
			Normal = new DomainPoint3D(normal.X, normal.Y, normal.Z)
		};
	}

	private IConversionResult ConvertCurveAsZalsavex1(
		RevitElementConversion pendingConversion,
		Element element,
		List<Curve> curves,
		Dictionary<string, string> properties,
		DomainExternalProperties? externalProperties)
	{
		var options = pendingConversion.ConversionOptions;
		var displayName = element.GetZalsavexDisplayName();
		// The callers guarantee at least one curve, so indexing the first one is valid. Several
		// segments are merged into one polyline without closing it.
		var domainObject = curves.Count > 1
			? curves.MergeCurvesToDomainPolyline(
				options.Units,
				false,
				pendingConversion.ZalsavexId,
				options.DocumentAssetId,
				properties,
				externalProperties,
				displayName)
			: curves[0].ToDomainLineOrPolyline(
				options.Units,
				pendingConversion.ZalsavexId,
				options.DocumentAssetId,
				properties,
				externalProperties,
				displayName);

		return BuildCurveConversionResult(pendingConversion, element, domainObject);
	}

	private IConversionResult BuildCurveConversionResult(
		RevitElementConversion pendingConversion,
		Element element,
		DomainObject domainObject)
	{
		var options = pendingConversion.ConversionOptions;

		// TryAssignLineBasedReferences stamps domainObject.ReferenceGeometry = referenceGeometry, but
		// only when export succeeds; otherwise (null) the curve carries no reference geometry at all.
		TryAssignLineBasedReferences([domainObject], element, options);

		options.AssignParentModel(domainObject);

		return new RevitElementConversionResult(
			pendingConversion.OrderNumber,
			element,
			new DomainObjects(domainObject),
			pendingConversion.ChangeType
		);
	}

	/// <summary>
	/// For ducts and flexible ducts exported for Zalsavex 2, stamps line-based reference geometry
	/// on the exported domain objects. Failures are logged and leave the objects unchanged.
	/// </summary>
	private void TryAssignLineBasedReferences(
		IEnumerable<DomainObject> domainObjects,
		Element element,
		Revit3DConversionOptions options)
	{
		// Only Zalsavex 2 output carries reference geometry.
		if (options.IsZalsavex2 == false)
		{
			return;
		}

		// Only ducts and flexible ducts get reference geometry; other curve elements pass through
		// unchanged.
		if (element is not (Duct or FlexDuct))
		{
			return;
		}

		try
		{
			var referenceGeometry = RevitLineBasedReferenceExporter.Export(
				element,
				options.Units,
				options.GeometryCache,
				null);

			if (referenceGeometry is null)
			{
				return;
			}

			// The same reference instance is shared by every exported object.
			domainObjects.ForEach(o => o.ReferenceGeometry = referenceGeometry);
		}
		catch (Exception exception)
		{
			logger.LogWarning(exception,
				"Failed to export reference geometry for element {ElementId}.",
				element.Id);
		}
	}
}
