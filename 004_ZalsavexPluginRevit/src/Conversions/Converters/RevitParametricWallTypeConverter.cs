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

/// <summary>
/// Converter for Revit <see cref="WallType"/> instances to Zalsavex <see cref="DomainParametricWallAsset"/>.
/// </summary>
internal class RevitParametricWallTypeConverter : MainThreadConverterBase<RevitParametricWallTypeConversion>
{
    private readonly ILogger logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="RevitParametricWallTypeConverter"/> class.
    /// </summary>
    /// <param name="mainThreadDispatcher">
    /// The dispatcher responsible future conversions call on the main ui thread.
    /// </param>
    /// <param name="logger">
    /// The logger, specifically typed to this class.
    /// </param>
    public RevitParametricWallTypeConverter(
        IMainThreadDispatcher mainThreadDispatcher,
        ILogger<RevitParametricWallTypeConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Converts a Revit wall type into a Zalsavex parametric wall asset.
    /// </summary>
    /// <param name="pendingConversion">
    /// The elements representing the pending conversion request.
    /// </param>
    /// <returns>
    /// A conversion result containing the converted <see cref="DomainParametricWallAsset"/>.
    /// </returns>
    protected override IConversionResult ConvertCallback(RevitParametricWallTypeConversion pendingConversion)
    {
        WallType wallType = (WallType)pendingConversion.Element;
        Revit3DConversionOptions conversionOptions = pendingConversion.ConversionOptions;

        var externalProperties = GetExternalProperties(wallType, pendingConversion.Version);
        // The family type is computed from both the family name and the type name, so two types
        // with the same name in different families map differently.
        externalProperties.RevitFamilyType = RevitFamilyTypeMapper.ToDomain(wallType.FamilyName, wallType.Name);

        var wallTypeAsset = new DomainParametricWallAsset
        {
            ObjectId = pendingConversion.ZalsavexId,
            ParentObjectId = pendingConversion.ZalsavexParentId,
            Name = wallType.Name,
            Properties = wallType.GetAllParameters(logger),
            DefaultWidthMeters = wallType.Width * conversionOptions.Units.ToAlmetiaScale,
            ExternalProperties = externalProperties,
        };

        // Assigned last, once every field of the asset has been filled in.
        conversionOptions.AssignParentModel(wallTypeAsset);

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            wallType,
            new DomainObjects(wallTypeAsset),
            pendingConversion.ChangeType,
            null);
    }
}
