/*
 * Turns a Revit Level into a domain level with a scaled elevation. When the level has a bounding
 * box in the publishing view, it also adds a plan extent. CanConvert narrows the shared element
 * conversion to Level instances, so ConvertCallback casts without further checks.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class RevitLevelConverter : MainThreadConverterBase<RevitElementConversion>
{
    public RevitLevelConverter(
        IMainThreadDispatcher mainThreadDispatcher,
        ILogger<RevitLevelConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
    }

    protected override bool CanConvert(RevitElementConversion pendingConversion)
    {
        return base.CanConvert(pendingConversion) && pendingConversion.Element is Level;
    }

    protected override IConversionResult ConvertCallback(RevitElementConversion pendingConversion)
    {
        var level = (Level)pendingConversion.Element;
        var options = pendingConversion.ConversionOptions;
        var toAlmetiaScale = options.Units.ToAlmetiaScale;
        // The box is taken in the publishing view and can be null. In that case the extent fields
        // are left unset.
        var boundingBox = level.get_BoundingBox(options.PublishingView);

        var domainLevel = new DomainLevel
        {
            ObjectId = pendingConversion.ZalsavexId,
            ParentObjectId = pendingConversion.ZalsavexParentId,
            Name = level.Name,
            ElevationMeters = level.ProjectElevation * toAlmetiaScale,
            ExternalProperties = GetExternalProperties(level, pendingConversion.Version),
            ParentModel = options.OwningModelReference
        };

        if (boundingBox != null)
        {
            // Width and depth are the box spans in X and Y, and the centers are the box midpoints.
            // Example: with Min.X 10 ft, Max.X 40 ft and a scale of 0.3048, the width is 30 ×
            // 0.3048 = 9.144 and center X is 25 × 0.3048 = 7.62.
            domainLevel.ExtentWidthMeters = (boundingBox.Max.X - boundingBox.Min.X) * toAlmetiaScale;
            domainLevel.ExtentDepthMeters = (boundingBox.Max.Y - boundingBox.Min.Y) * toAlmetiaScale;
            domainLevel.ExtentCenterXMeters = (boundingBox.Min.X + boundingBox.Max.X) * 0.5d * toAlmetiaScale;
            domainLevel.ExtentCenterYMeters = (boundingBox.Min.Y + boundingBox.Max.Y) * 0.5d * toAlmetiaScale;
        }

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            level,
            new DomainObjects(domainLevel),
            pendingConversion.ChangeType,
            null);
    }
}
