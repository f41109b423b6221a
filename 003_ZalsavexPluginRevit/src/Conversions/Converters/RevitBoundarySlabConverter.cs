/*
 * Turns one Revit host element into a single boundary-slab domain object on the main-thread
 * dispatcher. ConvertCallback builds the slab geometry first through ToBoundarySlab, so a slab
 * without usable geometry fails early. Only then does it add the identifiers, display name, units,
 * parameters, and type and level entity ids carried by the pending conversion. It wraps the object
 * with the conversion's order number and change type.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class RevitBoundarySlabConverter : MainThreadConverterBase<RevitBoundarySlabConversion>
{
    private readonly ILogger logger;

    public RevitBoundarySlabConverter(
        IMainThreadDispatcher mainThreadDispatcher,
        ILogger<RevitBoundarySlabConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        this.logger = logger;
    }

    protected override IConversionResult ConvertCallback(RevitBoundarySlabConversion pendingConversion)
    {
        // The pending conversion must hold a HostObject; any other element makes this cast throw
        // InvalidCastException.
        var slab = (HostObject)pendingConversion.Element;
        var options = pendingConversion.ConversionOptions;
        var toAlmetiaScale = options.Units.ToAlmetiaScale;

        // Geometry is built before any properties are gathered, so a slab that yields no boundary
        // slab throws at once, with its element id in the exception.
        var boundarySlab = slab.ToBoundarySlab(toAlmetiaScale)
            ?? throw new EmptyGeometryException(slab.Id.ToString());

        boundarySlab.ObjectId = pendingConversion.ZalsavexId;
        boundarySlab.ParentObjectId = options.DocumentAssetId;
        boundarySlab.Name = slab.GetZalsavexDisplayName();
        boundarySlab.Unit = options.Units.TargetUnit;
        boundarySlab.Properties = slab.GetAllParameters(logger);
        boundarySlab.ExternalProperties = GetExternalProperties(slab, pendingConversion.Version, logger);
        // The slab type is referenced only by the entity id resolved on the pending conversion;
        // none of the type's data is copied onto the slab.
        boundarySlab.ReferenceAssetId = pendingConversion.SlabTypeEntityId;
        boundarySlab.BaseLevelEntityId = pendingConversion.BaseLevelEntityId;

        // The parent model is assigned last, once every other field is set, through the options
        // rather than set directly.
        options.AssignParentModel(boundarySlab);

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            slab,
            new DomainObjects(boundarySlab),
            pendingConversion.ChangeType,
            null);
    }
}
