using System.Diagnostics.CodeAnalysis;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converts pending Revit instance conversions into Zalsavex domain objects,
/// handling both <c>Zalsavex 1</c> and <c>Zalsavex 2</c> element types.
/// </summary>
internal class RevitFamilyInstanceConverter : MainThreadConverterBase<RevitInstanceConversion>
{
    private readonly ILogger logger;

    /// <summary>
    /// Creates a new instance of the converter.
    /// </summary>
    public RevitFamilyInstanceConverter(IMainThreadDispatcher mainThreadDispatcher,
        ILogger<RevitFamilyInstanceConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        this.logger = logger;
    }

    /// <inheritdoc />
    protected override bool CanConvert(RevitInstanceConversion pendingConversion)
    {
        // Only family instances are handled here; any other element passes to other converters
        // even when the base checks succeed.
        return base.CanConvert(pendingConversion) && pendingConversion.Element is FamilyInstance;
    }

    /// <inheritdoc />
    protected override IConversionResult ConvertCallback(RevitInstanceConversion pendingConversion)
    {
        var familyInstance = (FamilyInstance)pendingConversion.Element;
        var options = pendingConversion.ConversionOptions;
        // A null parent marks a root element, which switches the transform below from world
        // placement to parent-relative placement.
        var parent = familyInstance.SuperComponent as FamilyInstance;

        // The unit scale factor converts geometry coordinates into the platform-internal unit
        // regardless of the model's display unit preferences.
        var scale = options.Units.ToAlmetiaScale;

        // The domain instance is built before the parent model is assigned, so AssignParentModel
        // always sees a fully populated object.
        var domainInstance = this.CreateAssetInstanceDomain(
            familyInstance,
            pendingConversion.Version,
            pendingConversion.ZalsavexId,
            pendingConversion.ReferenceAssetId,
            pendingConversion.ZalsavexParentId,
            parent,
            scale,
            options);

        options.AssignParentModel(domainInstance);

        // The result carries a single domain object and no artifacts; the final argument is passed
        // as true on every path through this method.
        return new RevitElementConversionResult(
            pendingConversion.OrderNumber, familyInstance, new DomainObjects(domainInstance), pendingConversion.ChangeType, null, true);
    }

    /// <summary>
    /// Creates a <see cref="DomainAssetInstance"/> from a Revit <see cref="FamilyInstance"/>.
    /// </summary>
    /// <param name="familyInstance">The Revit family instance to convert.</param>
    /// <param name="version">The version identifier to assign to the domain object.</param>
    /// <param name="objectId">The unique identifier for this asset instance.</param>
    /// <param name="assetId">The identifier of the reference asset.</param>
    /// <param name="parentObjectId">The identifier of the parent assembly.</param>
    /// <param name="parent">The parent family instance in the Revit hierarchy, or <see langword="null"/> for root elements.</param>
    /// <param name="scale">
    /// The unit scale factor used to convert geometry coordinates into the platform-internal unit.
    /// </param>
    /// <param name="options">
    /// The conversion options, which carry the active <see cref="ZalsavexVersion"/> that drives
    /// geometry-placement decisions.
    /// </param>
    private DomainAssetInstance CreateAssetInstanceDomain(
        FamilyInstance familyInstance, Guid version, Guid objectId, Guid assetId, Guid parentObjectId,
        FamilyInstance? parent, double scale, Revit3DConversionOptions options)
    {
        // Compute the transform for this instance: the total transform for root elements,
        // otherwise the transform relative to the parent instance.
        var transform = parent == null
            ? familyInstance.GetTotalTransform()
            : parent.GetTotalTransform().Inverse.Multiply(familyInstance.GetTotalTransform());

        // The transform is scaled only here, when it becomes the matrix; the raw transform kept in
        // the local variable stays in Revit units.
        var domainInstance = new DomainAssetInstance
        {
            ObjectId = objectId,
            ReferenceAssetId = assetId,
            Name = familyInstance.GetZalsavexDisplayName(),
            Properties = familyInstance.GetAllParameters(this.logger, true),
            TransformationMatrix = transform.ToTransformationMatrix(scale),
            ParentObjectId = parentObjectId,
            ExternalProperties = GetExternalProperties(familyInstance, version)
        };

        // In Zalsavex 1 no reference geometry is attached at this step, so the instance relies only
        // on its reference asset id.
        if (options.IsZalsavex2)
        {
            // The instance references the geometry of its geometry-bearing family symbol.
            var realSymbolId = familyInstance.GetRealSymbolId(options.GeometryCache, this.logger);
            // The geometry-bearing symbol can differ from the instance's own symbol; when its id
            // resolves to no FamilySymbol, the instance's symbol is used instead.
            var familySymbol = familyInstance.Document.GetElement(realSymbolId) as FamilySymbol
                ?? familyInstance.Symbol;

            domainInstance.ReferenceGeometry = RevitFamilySymbolReferenceExporter.Export(
                familySymbol, options.FamilySymbolReferenceCache, options.GeometryCache, scale, this.logger);
        }

        // This runs after the symbol reference is set, so for beams its result overwrites that
        // reference geometry rather than merging with it.
        TryAssignBeamReferences(domainInstance, familyInstance, familyInstance.GetTotalTransform(), options);

        return domainInstance;
    }

    /// <summary>
    /// Exports the reference geometry of a structural beam and assigns it to the supplied
    /// <paramref name="domainInstance"/> when the producing Zalsavex version supports
    /// <see cref="DomainObject.ReferenceGeometry"/> (Zalsavex 2.0+).
    /// </summary>
    /// <param name="domainInstance">The domain instance that should receive the geometry.</param>
    /// <param name="familyInstance">The Revit family instance under conversion.</param>
    /// <param name="instanceTransform">
    /// The transform of the family instance; its inverse is passed to the exporter.
    /// </param>
    /// <param name="options">The active conversion options.</param>
    private void TryAssignBeamReferences(DomainAssetInstance domainInstance, FamilyInstance familyInstance,
        Transform instanceTransform, Revit3DConversionOptions options)
    {
        // All three conditions must hold: Zalsavex 2, a structural beam, and a curve-driven location.
        // Any other instance keeps whatever geometry was set earlier.
        if (!options.IsZalsavex2 || familyInstance.StructuralType != StructuralType.Beam
                              || familyInstance.Location is not LocationCurve)
        {
            return;
        }

        // A failed beam export is only logged, so the instance still converts with the symbol
        // reference geometry assigned earlier.
        try
        {
            // The exporter receives the inverse of the instance's world transform, so the beam's
            // world-space location curve is brought back into the instance's local space.
            var hostTransform = instanceTransform.Inverse;
            domainInstance.ReferenceGeometry = RevitLineBasedReferenceExporter.Export(
                familyInstance, options.Units, options.GeometryCache, hostTransform);
        }
        catch (Exception ex)
        {
            this.logger.LogWarning(ex, "Failed to export reference geometry for element {ElementId}.", familyInstance.Id);
        }
    }
}
