/*
 * Converts a Revit element into mesh domain objects through ElementExporter and, for Zalsavex 2,
 * attaches reference geometry chosen by element type. When the export reports empty geometry, the
 * conversion is flagged as empty. A modified element with both ids known is then turned into a
 * pending deletion of its existing object, and any other empty element rethrows the exception to
 * the caller. Failures while building reference geometry are only logged, so the meshes are still
 * returned.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Extensibility;
using Autodesk.Revit.DB.Structure;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Domain.Data.Reference;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Helpers;
using Zalsavex.Plugin.UI.Abstractions;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converter class for converting Revit elements into DomainMesh objects.
/// </summary>
internal class RevitElementConverter : MainThreadConverterBase<RevitElementConversion>
{
	private readonly ILogger logger;

	public RevitElementConverter(
		IMainThreadDispatcher mainThreadDispatcher,
		ILogger<RevitElementConverter> logger
		) : base(mainThreadDispatcher, logger)
	{
		this.logger = logger;
	}

	/// <inheritdoc/>
	protected override IConversionResult ConvertCallback(
		RevitElementConversion pendingConversion
	)
	{
		var options = pendingConversion.ConversionOptions;

		try
		{
			var element = pendingConversion.Element;
			// GetType matches the exact runtime type, so only elements whose type is Railing
			// itself, not a subclass, are exported as symbol geometry.
			var isSymbol = SymbolGeometryTypes.Contains(element.GetType());
			var meshes = ElementExporter.Export(
				element,
				pendingConversion.ZalsavexId,
				pendingConversion.ZalsavexParentId,
				options.GeometryCache,
				options.Units,
				options.MeshQuality,
				isSymbol,
				GetExternalProperties(element, pendingConversion.Version, logger),
				options.PublishingView,
				logger,
				null,
				true
			);

			if (options.IsZalsavex2)
			{
				try
				{
					// Walls use the wall exporter only when they have no curtain grid, so curtain
					// walls get no reference geometry. Floors, ceilings and roofs share the planar
					// host exporter, railings use the line-based exporter, and every other type
					// yields null.
					var referenceGeometry = element switch
					{
						Autodesk.Revit.DB.Wall w1 when w1.CurtainGrid is null =>
							RevitWallReferenceExporter.Export(
								w1,
								options.GeometryCache,
								options.Units,
								pendingConversion.SectionBoxInfo
							),
						CeilingAndFloor or RoofBase =>
							RevitPlanarHostReferenceExporter.Export(
								element,
								options.GeometryCache,
								options.Units,
								pendingConversion.SectionBoxInfo
							),
						Autodesk.Revit.DB.Architecture.Railing or Autodesk.Revit.DB.Architecture.ContinuousRail =>
							RevitLineBasedReferenceExporter.Export(
								element,
								options.Units,
								options.GeometryCache,
								null
							),
						_ =>
							null,
					};

					if (referenceGeometry is not null)
					{
						// Every mesh of the element receives the same reference geometry instance.
						meshes.ForEach(m => m.ReferenceGeometry = referenceGeometry);
					}
				}
				catch (Exception referenceEx)
				{
					logger.LogWarning(
						referenceEx,
						"Failed to export reference geometry for element {ElementId}.",
						element.Id
					);
				}
			}

			meshes.ForEach(options.AssignParentModel);

			return new RevitElementConversionResult(
				pendingConversion.OrderNumber,
				element,
				new DomainObjects(meshes),
				pendingConversion.ChangeType
			);
		}
		catch (EmptyGeometryException)
		{
			// Mark element as empty geometry
			pendingConversion.EmptyGeometry = true;

			// If geometry is empty and it's a modification, delete existing object
			if (pendingConversion.ChangeType == DomainChangeType.Modify &&
				pendingConversion.ZalsavexId != Guid.Empty &&
				pendingConversion.ZalsavexParentId != Guid.Empty)
			{
				// The deletion is built from the previous ids, so it is created only when both are
				// non-empty; the owning model is passed only for Zalsavex 2.
				var deletedObjectConversion = new ZalsavexDeletedObjectConversion(
					pendingConversion.ZalsavexId,
					pendingConversion.ZalsavexParentId,
					pendingConversion.ElementId.ToString(),
					pendingConversion.Element?.GetType().Name ?? string.Empty,
					isAssetClear: false,
					parentModel: options.IsZalsavex2 ? options.OwningModel : null
				);

				// The result carries no domain objects, only the deletion as a follow-up pending
				// conversion.
				return new PendingConversionResult(
					pendingConversion.OrderNumber,
					[deletedObjectConversion],
					new DomainObjects(),
					pendingConversion.IsDesignAppObject,
					pendingConversion.ChangeType
				);
			}

			// EmptyGeometry is already set on the conversion, so the caller sees both the flag and
			// the original exception.
			throw;
		}
	}

	private static readonly HashSet<Type> SymbolGeometryTypes = new()
	{
		typeof(Autodesk.Revit.DB.Architecture.Railing),
	};
}
