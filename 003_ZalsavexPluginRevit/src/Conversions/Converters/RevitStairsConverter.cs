using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.Architecture;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Domain.Data.Reference;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters
{
    /// <summary>
    /// Converts Revit <see cref="Stairs"/> elements into domain meshes.
    /// </summary>
    internal class RevitStairsConverter : MainThreadConverterBase<RevitElementConversion>
    {
        private readonly ILogger logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="RevitStairsConverter"/> class and registers the conversion callback with the main-thread
        /// dispatcher.
        /// </summary>
        /// <param name="mainThreadDispatcher">Dispatcher that executes Revit API work on the main thread.</param>
        /// <param name="logger">Logger for diagnostics.</param>
        public RevitStairsConverter(
            IMainThreadDispatcher mainThreadDispatcher,
            ILogger<RevitStairsConverter> logger)
            : base(mainThreadDispatcher, logger) => this.logger = logger;

        /// <summary>
        /// Only stairs outside a multistory stairs group are converted here; members of a
        /// multistory group are left to other conversion paths.
        /// </summary>
        protected override bool CanConvert(RevitElementConversion pendingConversion)
            => base.CanConvert(pendingConversion)
                && pendingConversion is { Element: Stairs stairs }
                && stairs.MultistoryStairsId == Autodesk.Revit.DB.ElementId.InvalidElementId;

        protected override IConversionResult ConvertCallback(RevitElementConversion pendingConversion)
        {
            Autodesk.Revit.DB.Element element = pendingConversion.Element;
            // The cast is checked again even though CanConvert already filtered on Stairs, so a
            // mismatched element fails with a conversion error instead of a null reference.
            var stairs = element as Stairs
                         ?? throw new ConversionException("The element is not Stairs.");
            Revit3DConversionOptions options = pendingConversion.ConversionOptions;

            // The export runs inside GetResultOrDelete, so a throw from the exporters or the
            // empty-geometry check below is routed through that helper rather than escaping the
            // callback.
            return GetResultOrDelete(() =>
            {
                // Under a section box, export the cropped element geometry; otherwise export the whole stairs.
                IReadOnlyList<DomainMesh> meshes = pendingConversion.SectionBoxInfo != null
                    ? ElementExporter.Export(element, pendingConversion.ZalsavexId, pendingConversion.ZalsavexParentId, options.GeometryCache, options.Units,
                        options.MeshQuality, false, GetExternalProperties(stairs, pendingConversion.Version, logger),
                        options.PublishingView, logger, null, true)
                    : StairsExporter.Export(stairs, options.PublishingView, options.GeometryCache, options.Units, pendingConversion.ZalsavexId,
                        options.MeshQuality, GetExternalProperties(stairs, pendingConversion.Version, logger), options.DocumentAssetId,
                        options.IsZalsavex2, logger);

                // An empty mesh list is treated as a failure rather than publishing an element
                // with no geometry.
                if (meshes.Count == 0)
                    throw new EmptyGeometryException("No geometry for stairs.");

                // The clipped meshes keep whole-stair picking references so selection can recover the entire stair.
                if (options.IsZalsavex2 && pendingConversion.SectionBoxInfo != null)
                    TryAttachWholeStairsReferences(stairs, options, meshes);

                // Parent model assignment runs after the reference geometry is attached, so every
                // published mesh carries both.
                foreach (DomainMesh meshGeometry in meshes)
                    options.AssignParentModel(meshGeometry);

                return new RevitElementConversionResult(
                    pendingConversion.OrderNumber,
                    stairs,
                    new DomainObjects(meshes),
                    pendingConversion.ChangeType);
            }, pendingConversion, options.DocumentAssetId);
        }

        /// <summary>
        /// Attaches whole-stair picking references to the meshes produced from a section-box-clipped stairs conversion. Every mesh receives the same
        /// reference geometry; failures are logged and ignored.
        /// </summary>
        /// <param name="stairs">The Revit stairs whose whole-element references are collected.</param>
        /// <param name="options">Revit conversion options providing geometry cache and unit scale.</param>
        /// <param name="meshes">The mesh assets produced from the clipped geometry; on success each receives the reference geometry.</param>
        private void TryAttachWholeStairsReferences(Stairs stairs, Revit3DConversionOptions options, IReadOnlyList<DomainMesh> meshes)
        {
            // Reference geometry is optional here; any exception is logged and the clipped meshes
            // are still published without it.
            try
            {
                var entries = new List<DomainReferenceGeometryEntry>();
                // The running vertex index is passed by ref so that entries appended for each part
                // of the stairs continue one shared numbering; it starts at zero for a fresh
                // reference set.
                var runningVertexIndex = 0;

                RevitStairsReferenceHelpers.AppendReferencesForWholeStairs(
                    stairs,
                    options.PublishingView,
                    options.GeometryCache,
                    options.Units.ToAlmetiaScale,
                    null,
                    entries,
                    ref runningVertexIndex);

                var reference = RevitStairsReferenceHelpers.ToReferenceGeometry(entries);

                // All meshes share the same reference instance rather than a copy each, so a later
                // change to it would affect every mesh.
                foreach (DomainMesh meshGeometry in meshes)
                    meshGeometry.ReferenceGeometry = reference;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to export reference geometry for stairs {ElementId} under section box.", stairs.Id);
            }
        }
    }
}
