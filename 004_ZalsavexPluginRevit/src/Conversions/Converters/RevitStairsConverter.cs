/*
 * Converts standalone Revit stairs into one or more domain meshes. It picks the generic element
 * exporter or the stairs exporter depending on whether a section box is present. Stairs that
 * belong to multistory stairs are rejected in CanConvert. The export runs inside GetResultOrDelete
 * together with the document asset id. An empty mesh list is raised as EmptyGeometryException. In
 * the Zalsavex2 section-box case, one shared reference geometry is built and assigned to every
 * mesh. Each mesh then gets the parent model from the options.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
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
    /// Converts stairs into meshes; the whole-stairs reference geometry is added only in the Zalsavex2
    /// path under a section box.
    /// </summary>
    internal class RevitStairsConverter : MainThreadConverterBase<RevitElementConversion>
    {
        /// <summary>
        /// Passed to both exporters and to GetExternalProperties, and used for the warning when
        /// reference geometry fails.
        /// </summary>
        private readonly ILogger logger;

        public RevitStairsConverter(
            IMainThreadDispatcher mainThreadDispatcher,
            ILogger<RevitStairsConverter> logger)
            : base(mainThreadDispatcher, logger)
        {
            this.logger = logger;
        }

        protected override bool CanConvert(RevitElementConversion pendingConversion)
        {
            // MultistoryStairsId equal to InvalidElementId means the stairs are not a member of a
            // multistory stairs group; member stairs are declined here.
            return base.CanConvert(pendingConversion)
                && pendingConversion is { Element: Stairs stairs }
                && stairs.MultistoryStairsId == ElementId.InvalidElementId;
        }

        protected override IConversionResult ConvertCallback(RevitElementConversion pendingConversion)
        {
            var element = pendingConversion.Element;
            // Repeats the type test so that a non-Stairs element fails with a ConversionException
            // instead of an invalid cast.
            if (element is not Stairs stairs)
                throw new ConversionException("The element is not Stairs.");
            Revit3DConversionOptions options = pendingConversion.ConversionOptions;

            // The whole export is a lambda handed to GetResultOrDelete along with the pending
            // conversion and the document asset id; exceptions thrown inside it, such as the
            // empty-geometry one, are raised within that call.
            return GetResultOrDelete(() =>
            {
                IReadOnlyList<DomainMesh> meshes;
                // With a section box the generic element exporter is used, always with isZalsavex2
                // false; without one the stairs-specific exporter is used and honours
                // options.IsZalsavex2.
                if (pendingConversion.SectionBoxInfo != null)
                {
                    // Only this path passes the parent id and the publishing view to the exporter.
                    meshes = ElementExporter.Export(
                        stairs,
                        pendingConversion.ZalsavexId,
                        pendingConversion.ZalsavexParentId,
                        options.GeometryCache,
                        options.Units,
                        options.MeshQuality,
                        isZalsavex2: false,
                        GetExternalProperties(stairs, pendingConversion.Version, logger),
                        options.PublishingView,
                        logger);
                }
                else
                {
                    // The stairs exporter gets the document asset id but not the parent id.
                    meshes = StairsExporter.Export(
                        stairs,
                        options.PublishingView,
                        options.GeometryCache,
                        options.Units,
                        pendingConversion.ZalsavexId,
                        options.MeshQuality,
                        GetExternalProperties(stairs, pendingConversion.Version, logger),
                        assetId: options.DocumentAssetId,
                        isZalsavex2: options.IsZalsavex2,
                        logger);
                }

                // No meshes means nothing to publish, so the conversion fails here rather than
                // returning an empty result.
                if (meshes.Count == 0)
                    throw new EmptyGeometryException("No geometry for stairs.");

                // Both conditions are needed: with IsZalsavex2 true but no section box, or a
                // section box without Zalsavex2, no reference geometry is attached.
                if (options.IsZalsavex2 && pendingConversion.SectionBoxInfo != null)
                {
                    TryAttachWholeStairsReferences(stairs, options, meshes);
                }

                // Runs after the reference step, so every mesh gets its parent model whether or
                // not reference geometry was added.
                foreach (var mesh in meshes)
                    options.AssignParentModel(mesh);

                return new RevitElementConversionResult(
                    pendingConversion.OrderNumber,
                    stairs,
                    new DomainObjects(meshes),
                    pendingConversion.ChangeType);
            }, pendingConversion, options.DocumentAssetId);
        }

        /// <summary>
        /// Adds reference geometry for the whole stairs to every exported mesh; failures are logged and ignored.
        /// </summary>
        private void TryAttachWholeStairsReferences(
            Stairs stairs,
            Revit3DConversionOptions options,
            IReadOnlyList<DomainMesh> meshes)
        {
            try
            {
                // The helper appends entries to this list and numbers them through nextEntryId,
                // which starts at 0 and is passed by ref so the numbering carries across appended
                // entries.
                var entries = new List<DomainReferenceGeometryEntry>();
                int nextEntryId = 0;
                RevitStairsReferenceHelpers.AppendReferencesForWholeStairs(
                    stairs,
                    options.PublishingView,
                    options.GeometryCache,
                    options.Units.ToAlmetiaScale,
                    null,
                    entries,
                    ref nextEntryId);
                // One reference object is built from all entries and the same instance is assigned
                // to every mesh.
                var reference = RevitStairsReferenceHelpers.ToReferenceGeometry(entries);
                foreach (var mesh in meshes)
                    mesh.ReferenceGeometry = reference;
            }
            catch (Exception ex)
            {
                // On failure the meshes keep whatever reference geometry they had and the stairs
                // conversion still succeeds.
                logger.LogWarning(ex, "Failed to export reference geometry for stairs {ElementId} under section box.", stairs.Id);
            }
        }
    }
}
