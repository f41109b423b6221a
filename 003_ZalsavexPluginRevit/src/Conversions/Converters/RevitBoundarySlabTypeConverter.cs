/*
 * Turns a Revit element type into a boundary-slab asset that holds a default thickness and an
 * extrusion-direction flag. ConvertCallback asks TryGetTypeValues for the thickness, which is read
 * from the type's compound structure in Revit feet, and throws empty geometry when none is usable.
 * It then adds a family and type mapping to the external properties and scales the thickness with
 * the unit factor. TryGetTypeValues decides the flip flag from the type's class alone.
 */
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

internal class RevitBoundarySlabTypeConverter : MainThreadConverterBase<RevitBoundarySlabTypeConversion>
{
    private readonly ILogger logger;

    public RevitBoundarySlabTypeConverter(
        IMainThreadDispatcher mainThreadDispatcher,
        ILogger<RevitBoundarySlabTypeConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        this.logger = logger;
    }

    protected override IConversionResult ConvertCallback(RevitBoundarySlabTypeConversion pendingConversion)
    {
        var type = (ElementType)pendingConversion.Element;
        var options = pendingConversion.ConversionOptions;

        // A type that is not a slab type, has no compound structure, or has a width that is zero,
        // negative, NaN or infinite is reported as empty geometry under its element id.
        if (!TryGetTypeValues(type, out var flipExtrudeDirection, out var thicknessFeet))
        {
            throw new EmptyGeometryException(type.Id.ToString());
        }

        var externalProperties = GetExternalProperties(type, pendingConversion.Version, logger);
        // The family and type mapping is written onto the same external-properties object that the
        // asset receives below, so it must be set before the initializer runs.
        externalProperties.RevitFamilyType = RevitFamilyTypeMapper.ToDomain(type.FamilyName, type.Name);

        var domainSlabType = new DomainBoundarySlabAsset
        {
            ObjectId = pendingConversion.ZalsavexId,
            ParentObjectId = pendingConversion.ZalsavexParentId,
            Name = type.Name,
            Properties = type.GetAllParameters(logger),
            FlipExtrudeDirection = flipExtrudeDirection,
            DefaultThicknessMeters = thicknessFeet * options.Units.ToAlmetiaScale,
            ExternalProperties = externalProperties
        };

        options.AssignParentModel(domainSlabType);

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            type,
            new DomainObjects(domainSlabType),
            pendingConversion.ChangeType,
            null);
    }

    /// <summary>
    /// Gets normalized type-level values needed by the domain asset.
    /// </summary>
    /// <param name="elementType">The source Revit element type.</param>
    /// <param name="flipExtrudeDirection">Whether Revit extrudes Zalsavex's boundary loop in the opposite direction.</param>
    /// <param name="thicknessFeet">Default slab thickness in Revit feet.</param>
    /// <returns>True when a positive finite thickness is available.</returns>
    private static bool TryGetTypeValues(
        ElementType elementType,
        out bool flipExtrudeDirection,
        out double thicknessFeet)
    {
        // Both out values are set before any early return, so a failed lookup still reports a zero
        // thickness and a flip flag.
        thicknessFeet = 0d;
        // Ceiling and roof types set the flip flag. The flag is decided before the slab-type
        // checks, so it is set even when those checks fail.
        flipExtrudeDirection = elementType is CeilingType or RoofType;

        // The type must pass IsSlabType and also be a HostObjAttributes, because only that class
        // exposes a compound structure.
        if (!NativeElementTypes.IsSlabType(elementType) ||
            elementType is not HostObjAttributes attributes)
        {
            return false;
        }

        var compoundStructure = attributes.GetCompoundStructure();
        // A type with no compound structure has no layered thickness to read, so it yields false
        // and keeps a zero thickness.
        if (compoundStructure == null)
        {
            return false;
        }

        // GetWidth is the total compound width in feet. The guard below accepts only positive
        // finite values, so a width of 0 or a NaN width returns false.
        thicknessFeet = compoundStructure.GetWidth();
        return thicknessFeet > 0d &&
            !double.IsNaN(thicknessFeet) &&
            !double.IsInfinity(thicknessFeet);
    }
}
