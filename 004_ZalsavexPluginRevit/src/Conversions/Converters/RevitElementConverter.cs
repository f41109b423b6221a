/*
 * Converts ordinary Revit elements into domain meshes through ElementExporter. In Zalsavex 2 it
 * also attaches one shared reference geometry to every mesh, chosen by element kind. When the
 * export reports empty geometry for a deleted element that still has both Zalsavex ids, it returns
 * a pending deletion conversion instead of failing. Every other empty-geometry case is rethrown to
 * the caller.
 */
using Almetia.Core;
using Microsoft.Extensions.Logging;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Domain.Data.Reference;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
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
    /// Default element converter. It exports meshes, attaches reference geometry for Zalsavex 2
    /// hosts and rails, and turns a deleted element with empty geometry into a deletion.
    /// </summary>
    internal class RevitElementConverter : MainThreadConverterBase<RevitElementConversion>
    {
        /// <summary>
        /// Membership is tested against element.GetType(), so only exact Railing instances match
        /// and subclasses do not. Railings are exported with their symbol geometry included.
        /// </summary>
        private static readonly HashSet<Type> SymbolGeometryTypes =
        [
            typeof(Autodesk.Revit.DB.Architecture.Railing),
        ];

        private readonly ILogger logger;

        public RevitElementConverter(
             IMainThreadDispatcher mainThreadDispatcher,
             ILogger<RevitElementConverter> logger) : base(
                 mainThreadDispatcher, logger)
        {
            this.logger = logger;
        }

        protected override IConversionResult ConvertCallback(RevitElementConversion pendingConversion)
        {
            IConversionResult conversionResult;
            var convOptions = pendingConversion.ConversionOptions;

            try
            {
                var element = pendingConversion.Element;

                var includeSymbolGeometry = SymbolGeometryTypes.Contains(element.GetType());

                // If the export throws EmptyGeometryException, control jumps to the outer catch.
                // Any other exception from the export propagates.
                var meshes = ElementExporter.Export(
                                 element,
                                 pendingConversion.ZalsavexId,
                                 pendingConversion.ZalsavexParentId,
                                 convOptions.GeometryCache,
                                 convOptions.Units,
                                 convOptions.MeshQuality,
                                 includeSymbolGeometry,
                                 GetExternalProperties(element, pendingConversion.Version, logger),
                                 convOptions.PublishingView,
                                 logger,
                                 null,
                                 true);

                if (convOptions.IsZalsavex2)
                {
                    try
                    {
                        // Walls qualify only when CurtainGrid is null, so curtain walls get no
                        // reference geometry here. Floors, ceilings and roofs share the planar
                        // exporter, and railings and continuous rails use the line-based one.
                        // Every other element kind gets null.
                        DomainReferenceGeometry referenceGeometry = element switch
                        {
                            Autodesk.Revit.DB.Wall { CurtainGrid: null } wall =>
                                RevitWallReferenceExporter.Export(wall, convOptions.GeometryCache, convOptions.Units, pendingConversion.SectionBoxInfo),
                            CeilingAndFloor or RoofBase =>
                                RevitPlanarHostReferenceExporter.Export(element, convOptions.GeometryCache, convOptions.Units, pendingConversion.SectionBoxInfo),
                            Autodesk.Revit.DB.Architecture.Railing or Autodesk.Revit.DB.Architecture.ContinuousRail =>
                                RevitLineBasedReferenceExporter.Export(element, convOptions.Units, convOptions.GeometryCache),
                            _ => null
                        };

                        if (referenceGeometry is not null)
                        {
                            // The same reference geometry instance is assigned to every mesh of
                            // the element.
                            meshes.ForEach(m => m.ReferenceGeometry = referenceGeometry);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(
                            ex,
                            "Failed to export reference geometry for element {ElementId}.",
                            element.Id);
                    }
                }

                // Each mesh is assigned its parent model, and this runs whether or not reference
                // geometry was attached.
                meshes.ForEach(convOptions.AssignParentModel);

                conversionResult = new RevitElementConversionResult(
                    pendingConversion.OrderNumber,
                    element,
                    new DomainObjects(meshes),
                    pendingConversion.ChangeType);
            }
            catch (EmptyGeometryException)
            {
                // The flag is set on the pending conversion before deciding, so a caller can still
                // see it even when the exception is rethrown.
                pendingConversion.EmptyGeometry = true;

                // A deletion is emitted only when both ids are known. For example, a deleted
                // element with an empty ZalsavexParentId falls through to the rethrow.
                if (pendingConversion.ChangeType == DomainChangeType.Deleted
                    && pendingConversion.ZalsavexId != Guid.Empty
                    && pendingConversion.ZalsavexParentId != Guid.Empty)
                {
                    var deletedConversion = new ZalsavexDeletedObjectConversion(
                        pendingConversion.ZalsavexId,
                        pendingConversion.ZalsavexParentId,
                        pendingConversion.ElementId.ToString(),
                        pendingConversion.Element?.GetType().Name ?? string.Empty,
                        protectRequiredProperties: false,
                        removeReferences: true,
                        convOptions.IsZalsavex2 ? convOptions.OwningModel : null);

                    // The result carries no domain objects, only the deletion to run.
                    conversionResult = new PendingConversionResult(
                        pendingConversion.OrderNumber,
                        [deletedConversion],
                        new DomainObjects(),
                        pendingConversion.IsDesignAppObject,
                        pendingConversion.ChangeType);
                }
                else
                {
                    // The rethrow keeps the original stack trace.
                    throw;
                }
            }

            return conversionResult;
        }
    }
}
