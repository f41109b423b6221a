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

/// <summary>
/// Converter for Revit <see cref="Floor"/> and <see cref="RoofBase"/> instances to Zalsavex
/// <see cref="Core.Models.Domain.DomainBoundarySlab"/>.
/// </summary>
internal class RevitBoundarySlabConverter : MainThreadConverterBase<RevitBoundarySlabConversion>
{
    private readonly ILogger logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="RevitBoundarySlabConverter"/> class.
    /// </summary>
    /// <param name="mainThreadDispatcher">
    /// The dispatcher responsible future conversions call on the main ui thread.
    /// </param>
    /// <param name="logger">
    /// The logger, specifically typed to this class.
    /// </param>
    public RevitBoundarySlabConverter(
        IMainThreadDispatcher mainThreadDispatcher,
        ILogger<RevitBoundarySlabConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Converts a Revit boundary slab host into a Zalsavex boundary slab.
    /// </summary>
    /// <param name="pendingConversion">
    /// The elements representing the pending conversion request.
    /// </param>
    /// <returns>
    /// A conversion result containing the converted <see cref="Core.Models.Domain.DomainBoundarySlab"/>.
    /// </returns>
    protected override IConversionResult ConvertCallback(RevitBoundarySlabConversion pendingConversion)
    {
        // Floors and roofs are both HostObjects, so one cast covers every slab kind this converter
        // accepts.
        var revitSlab = (HostObject)pendingConversion.Element;
        var conversionOptions = pendingConversion.ConversionOptions;
        var scale = conversionOptions.Units.ToAlmetiaScale;

        // ToBoundarySlab returns null when no usable outline can be extracted; that becomes
        // EmptyGeometryException so the element is rejected instead of exported as an empty slab.
        var slab = revitSlab.ToBoundarySlab(scale)
            ?? throw new EmptyGeometryException(revitSlab.Id.ToString());

        // The geometry comes from the extension method and the identity and metadata are stamped
        // on afterwards; setting them before this call would lose them.
        slab.ObjectId = pendingConversion.ZalsavexId;
        slab.ParentObjectId = conversionOptions.DocumentAssetId;
        slab.Name = revitSlab.GetZalsavexDisplayName();
        slab.Unit = conversionOptions.Units.TargetUnit;
        slab.Properties = revitSlab.GetAllParameters(logger);
        slab.ExternalProperties = GetExternalProperties(revitSlab, pendingConversion.Version, logger);
        // Links the slab to its converted type asset, which supplies the default thickness and
        // extrude direction.
        slab.ReferenceAssetId = pendingConversion.SlabTypeEntityId;
        slab.BaseLevelEntityId = pendingConversion.BaseLevelEntityId;

        conversionOptions.AssignParentModel(slab);

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            revitSlab,
            new DomainObjects(slab),
            pendingConversion.ChangeType,
            null);
    }
}
