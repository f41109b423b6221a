using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Conversions.NativeGeometry;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converter for Revit <see cref="FloorType"/>, <see cref="CeilingType"/> and <see cref="RoofType"/> instances to
/// Zalsavex <see cref="DomainBoundarySlabAsset"/>.
/// </summary>
internal class RevitBoundarySlabTypeConverter : MainThreadConverterBase<RevitBoundarySlabTypeConversion>
{
    private readonly ILogger logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="RevitBoundarySlabTypeConverter"/> class.
    /// </summary>
    /// <param name="mainThreadDispatcher">
    /// The dispatcher responsible future conversions call on the main ui thread.
    /// </param>
    /// <param name="logger">
    /// The logger, specifically typed to this class.
    /// </param>
    public RevitBoundarySlabTypeConverter(
        IMainThreadDispatcher mainThreadDispatcher,
        ILogger<RevitBoundarySlabTypeConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Converts a Revit boundary slab type into a Zalsavex boundary slab asset.
    /// </summary>
    /// <param name="pendingConversion">
    /// The elements representing the pending conversion request.
    /// </param>
    /// <returns>
    /// A conversion result containing the converted <see cref="DomainBoundarySlabAsset"/>.
    /// </returns>
    protected override IConversionResult ConvertCallback(RevitBoundarySlabTypeConversion pendingConversion)
    {
        var revitSlabType = (ElementType)pendingConversion.Element;
        var conversionOptions = pendingConversion.ConversionOptions;

        // A type that is not a slab type, lacks a compound structure, or has a zero or non-finite
        // thickness yields no asset at all.
        if (!TryGetTypeValues(revitSlabType, out var flipExtrudeDirection, out var thicknessFeet))
        {
            throw new EmptyGeometryException(revitSlabType.Id.ToString());
        }

        var externalProperties = GetExternalProperties(revitSlabType, pendingConversion.Version, logger);
        externalProperties.RevitFamilyType = RevitFamilyTypeMapper.ToDomain(
            revitSlabType.FamilyName,
            revitSlabType.Name);

        var slabTypeAsset = new DomainBoundarySlabAsset
        {
            ObjectId = pendingConversion.ZalsavexId,
            ParentObjectId = pendingConversion.ZalsavexParentId,
            Name = revitSlabType.Name,
            Properties = revitSlabType.GetAllParameters(logger),
            FlipExtrudeDirection = flipExtrudeDirection,
            DefaultThicknessMeters = thicknessFeet * conversionOptions.Units.ToAlmetiaScale,
            ExternalProperties = externalProperties,
        };

        conversionOptions.AssignParentModel(slabTypeAsset);

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            revitSlabType,
            new DomainObjects(slabTypeAsset),
            pendingConversion.ChangeType,
            null);
    }

    /// <summary>
    /// Ceiling and roof types extrude the other way from floor types, so the flag is fixed before
    /// any of the failure checks.
    /// </summary>
    private static bool TryGetTypeValues(
        ElementType elementType,
        out bool flipExtrudeDirection,
        out double thicknessFeet)
    {
        // The out values are assigned up front so they are defined on every early return.
        thicknessFeet = 0d;
        flipExtrudeDirection = elementType is CeilingType or RoofType;

        if (!NativeElementTypes.IsSlabType(elementType) ||
            elementType is not HostObjAttributes hostObjectType)
        {
            return false;
        }

        var compoundStructure = hostObjectType.GetCompoundStructure();
        if (compoundStructure is null)
        {
            return false;
        }

        thicknessFeet = compoundStructure.GetWidth();
        // NaN and infinity are rejected explicitly because a plain > 0 test alone would let
        // positive infinity through.
        return thicknessFeet > 0 && !double.IsNaN(thicknessFeet) && !double.IsInfinity(thicknessFeet);
    }
}
