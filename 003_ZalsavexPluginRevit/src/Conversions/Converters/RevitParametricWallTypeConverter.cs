/*
 * Turns a Revit wall type into a parametric wall asset that carries its name, parameters, scaled
 * default width and a family and type mapping in its external properties. The asset takes the
 * pending conversion's ids, gets its parent model through the conversion options, and is wrapped
 * with the order number and change type.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class RevitParametricWallTypeConverter : MainThreadConverterBase<RevitParametricWallTypeConversion>
{
    private readonly ILogger logger;

    public RevitParametricWallTypeConverter(
        IMainThreadDispatcher mainThreadDispatcher,
        ILogger<RevitParametricWallTypeConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        this.logger = logger;
    }

    protected override IConversionResult ConvertCallback(RevitParametricWallTypeConversion pendingConversion)
    {
        var wallType = (WallType)pendingConversion.Element;
        var options = pendingConversion.ConversionOptions;
        // External properties are fetched without a logger, while the parameters below use one.
        // The mapping is then added to that same object.
        var externalProperties = GetExternalProperties(wallType, pendingConversion.Version, null);

        externalProperties.RevitFamilyType = RevitFamilyTypeMapper.ToDomain(
            wallType.FamilyName, wallType.Name);

        var domainWallType = new DomainParametricWallAsset
        {
            ObjectId = pendingConversion.ZalsavexId,
            ParentObjectId = pendingConversion.ZalsavexParentId,
            Name = wallType.Name,
            Properties = wallType.GetAllParameters(logger),
            DefaultWidthMeters = wallType.Width * options.Units.ToAlmetiaScale,
            ExternalProperties = externalProperties
        };

        options.AssignParentModel(domainWallType);

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            wallType,
            new DomainObjects(domainWallType),
            pendingConversion.ChangeType,
            null);
    }
}
