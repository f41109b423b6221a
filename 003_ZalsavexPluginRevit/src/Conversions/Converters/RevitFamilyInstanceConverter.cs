/*
 * Turns a Revit family instance into a DomainAssetInstance and returns it as a single-object
 * conversion result, with the work run on the main thread through the base converter.
 * ConvertCallback collects the ids, the scale and the enclosing SuperComponent.
 * CreateAssetInstanceDomain then builds the instance with a transform relative to that parent. For
 * Zalsavex 2 targets it attaches reference geometry from the family symbol, and
 * TryAssignBeamReferences may then replace that geometry with line-based geometry for beams.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;
using Microsoft.Extensions.Logging;
using System;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
///     Converter for Revit FamilyInstance elements to Zalsavex UniversalAssetInstance.
/// </summary>
/// <param name="mainThreadDispatcher">The main thread dispatcher.</param>
/// <param name="logger">The logger instance.</param>
internal class RevitFamilyInstanceConverter(
    IMainThreadDispatcher mainThreadDispatcher,
    ILogger<RevitFamilyInstanceConverter> logger) : MainThreadConverterBase<RevitInstanceConversion>(mainThreadDispatcher, logger)
{
    private readonly ILogger logger = logger;

    /// <inheritdoc />
    protected override bool CanConvert(RevitInstanceConversion pendingConversion)
        => base.CanConvert(pendingConversion) &&
           pendingConversion.Element is FamilyInstance;

    /// <inheritdoc />
    protected override IConversionResult ConvertCallback(RevitInstanceConversion pendingConversion)
    {
        // The cast depends on CanConvert having accepted this element, because an element that is
        // not a FamilyInstance would throw InvalidCastException here.
        var familyInstance = (FamilyInstance)pendingConversion.Element;
        var options = pendingConversion.ConversionOptions;
        // SuperComponent is set for nested components. When it is missing or is not a
        // FamilyInstance, parent is null and the instance is placed with its world transform.
        var parent = familyInstance.SuperComponent as FamilyInstance;
        // This scale factor is passed both to ToTransformationMatrix and to the symbol reference
        // exporter.
        var rawToZalsavex = options.Units.ToAlmetiaScale;

        var domain = CreateAssetInstanceDomain(
            familyInstance,
            pendingConversion.Version,
            pendingConversion.ZalsavexId,
            pendingConversion.ReferenceAssetId,
            pendingConversion.ZalsavexParentId,
            parent,
            rawToZalsavex,
            options);
        options.AssignParentModel(domain);

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            familyInstance,
            new DomainObjects(domain),
            pendingConversion.ChangeType);
    }

    private DomainAssetInstance CreateAssetInstanceDomain(
        FamilyInstance familyInstance,
        Guid version,
        Guid objectId,
        Guid assetId,
        Guid parentObjectId,
        FamilyInstance? parent,
        double scale,
        Revit3DConversionOptions options)
    {
        // For a nested instance the matrix is parent⁻¹ × child, so combining it with the parent's
        // own total transform gives back the child's world placement.
        var transform = parent is null
            ? familyInstance.GetTotalTransform()
            : parent.GetTotalTransform().Inverse.Multiply(familyInstance.GetTotalTransform());

        var domainInstance = new DomainAssetInstance
        {
            ObjectId = objectId,
            ReferenceAssetId = assetId,
            Name = familyInstance.GetZalsavexDisplayName(),
            Properties = familyInstance.GetAllParameters(logger),
            TransformationMatrix = transform.ToTransformationMatrix(scale),
            ParentObjectId = parentObjectId,
            ExternalProperties = GetExternalProperties(familyInstance, version)
        };

        // Reference geometry is only produced for Zalsavex 2 targets. The symbol resolved through the
        // geometry cache is preferred, and the instance's own Symbol is used when that lookup
        // yields no FamilySymbol.
        if (options.IsZalsavex2)
        {
            var symbolId = familyInstance.GetRealSymbolId(options.GeometryCache, logger);
            var familySymbol = familyInstance.Document.GetElement(symbolId) as FamilySymbol ?? familyInstance.Symbol;
            domainInstance.ReferenceGeometry = RevitFamilySymbolReferenceExporter.Export(
                familySymbol,
                options.FamilySymbolReferenceCache,
                options.GeometryCache,
                scale,
                logger);
        }

        // This call receives the world transform, not the parent-relative one built above. For a
        // qualifying beam, its line-based geometry overwrites the symbol reference just assigned.
        TryAssignBeamReferences(domainInstance, familyInstance, familyInstance.GetTotalTransform(), options);

        return domainInstance;
    }

    /// <summary>
    /// Only Zalsavex 2 beams whose Location is a LocationCurve qualify. Every other instance
    /// returns early and keeps whatever ReferenceGeometry it already has.
    /// </summary>
    private void TryAssignBeamReferences(DomainAssetInstance domainInstance, FamilyInstance familyInstance, Transform instanceTransform, Revit3DConversionOptions options)
    {
        if (!options.IsZalsavex2)
        {
            return;
        }

        if (familyInstance.StructuralType != StructuralType.Beam)
        {
            return;
        }

        if (familyInstance.Location is not LocationCurve)
        {
            return;
        }

        try
        {
            // The exporter receives the inverse of the instance's world transform.
            var inverse = instanceTransform.Inverse;
            domainInstance.ReferenceGeometry = RevitLineBasedReferenceExporter.Export(
                familyInstance,
                options.Units,
                options.GeometryCache,
                inverse);
        }
        catch (Exception ex)
        {
            // A failed export is only logged. The assignment never ran, so the symbol reference
            // set earlier stays on the instance and the conversion still succeeds.
            logger.LogWarning(ex, "Failed to export reference geometry for element {ElementId}.", familyInstance.Id);
        }
    }
}
