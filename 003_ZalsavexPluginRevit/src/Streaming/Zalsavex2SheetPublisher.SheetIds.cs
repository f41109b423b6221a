using System;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Services.StandardLibrary.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Extracting.ChangeDetection;

namespace Zalsavex.Plugin.Revit.Streaming;

/// <summary>
/// The ids of a converted sheet's parts (image, placement, title block) and its standard title block type.
/// </summary>
internal sealed partial class Zalsavex2SheetPublisher
{
    /// <summary>
    /// Published ids are kept, so an update replaces the published objects; new ids are stable, from the element
    /// id, the model id and the part. A sheet with a title block in this run's differences gets the standard title
    /// block type closest to its size.
    /// </summary>
    private void AssignSheetIds(DomainSheet sheet, ElementId elementId, Guid modelId)
    {
        sheetChangesById.TryGetValue(sheet.ObjectId, out RevitSheetDifference? difference);
        var published = difference?.Published;
        sheet.ImageId = published is not null && published.ImageId != Guid.Empty
            ? published.ImageId
            : elementId.ToExternalId(modelId, "image").ToStableGuid();
        sheet.DrawingContentId = published is not null && published.DrawingContentId != Guid.Empty
            ? published.DrawingContentId
            : elementId.ToExternalId(modelId, "placement").ToStableGuid();

        if (difference?.HasTitleBlock != true || titleBlockTypes.ClosestTo(sheet.Width, sheet.Height) is not TitleBlockType titleBlockType)
        {
            return;
        }

        sheet.TitleBlockTypeId = titleBlockType.AssetId;
        sheet.TitleBlockWidthMeters = titleBlockType.WidthMeters;
        sheet.TitleBlockHeightMeters = titleBlockType.HeightMeters;
        sheet.TitleBlockId = published is not null && published.TitleBlockId != Guid.Empty
            ? published.TitleBlockId
            : elementId.ToExternalId(modelId, "title-block").ToStableGuid();
    }
}
