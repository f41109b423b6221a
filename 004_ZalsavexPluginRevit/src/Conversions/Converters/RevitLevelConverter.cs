/*
 * Turns a Revit level into one domain level object. The elevation comes from the level's project
 * elevation. When the level has a bounding box in the publishing view, a horizontal extent and
 * centre are added as well. Every length is multiplied by the units' ToAlmetiaScale before it is
 * stored. The cast in ConvertCallback assumes a Level, which CanConvert tests for. The result
 * keeps the pending conversion's order number and change type.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters
{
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
            Level level = (Level)pendingConversion.Element;
            Revit3DConversionOptions options = pendingConversion.ConversionOptions;
            // ToAlmetiaScale converts Revit internal feet into the target unit; every length below is
            // multiplied by it.
            double toAlmetiaScale = options.Units.ToAlmetiaScale;

            // get_BoundingBox can return null for this view; in that case the four extent fields
            // below are simply left unset on the domain level.
            BoundingBoxXYZ? bbox = level.get_BoundingBox(options.PublishingView);

            var domainLevel = new DomainLevel
            {
                ObjectId = pendingConversion.ZalsavexId,
                ParentObjectId = pendingConversion.ZalsavexParentId,
                Name = level.Name,
                ElevationMeters = level.ProjectElevation * toAlmetiaScale,
                ExternalProperties = GetExternalProperties(level, pendingConversion.Version, null),
                ParentModel = options.OwningModelReference,
            };

            if (bbox != null)
            {
                // Width and depth are Max minus Min along X and Y, and the centre is their
                // midpoint, each then scaled. For example, Min.X 10 and Max.X 30 with scale 0.3048
                // give width 20 × 0.3048 = 6.096 and centre X 20 × 0.3048 = 6.096. The Z range of
                // the box is not used.
                domainLevel.ExtentWidthMeters = (bbox.Max.X - bbox.Min.X) * toAlmetiaScale;
                domainLevel.ExtentDepthMeters = (bbox.Max.Y - bbox.Min.Y) * toAlmetiaScale;
                domainLevel.ExtentCenterXMeters = ((bbox.Min.X + bbox.Max.X) * 0.5) * toAlmetiaScale;
                domainLevel.ExtentCenterYMeters = ((bbox.Min.Y + bbox.Max.Y) * 0.5) * toAlmetiaScale;
            }

            // The result wraps exactly one domain object, the level, together with the source
            // Level element.
            return new RevitElementConversionResult(
                   pendingConversion.OrderNumber,
                   level,
                   new DomainObjects(domainLevel),
                   pendingConversion.ChangeType);
        }
    }
}
