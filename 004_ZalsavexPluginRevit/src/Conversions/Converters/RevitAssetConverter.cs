/*
 * Maps a Revit asset pending conversion onto a sheet set domain object. Name, id, properties and
 * both property sets are passed through unchanged, and thumbnail bytes are wrapped when present.
 * The result keeps the pending conversion's order, design-app flag and change type.
 */
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Core.Extensions;
using System.Buffers;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class RevitAssetConverter : IObjectConverter
{
    public bool CanConvert(IPendingConversion pendingConversion)
    {
        pendingConversion.ThrowIfNull();

        return pendingConversion.IsType<RevitAssetConversion>();
    }

    public IConversionResult Convert(IPendingConversion pendingConversion)
    {
        // The cast is unchecked and relies on CanConvert having been called first.
        var assetConversion = (RevitAssetConversion)pendingConversion;

        DomainThumbnail? thumbnail = null;
        if (assetConversion.ThumbnailBytes.HasValue)
        {
            // The thumbnail bytes are always labelled as PNG; their format is not checked. When no
            // bytes are present, the sheet set gets a null thumbnail.
            var pngData = assetConversion.ThumbnailBytes.Value.ToArray();
            thumbnail = new DomainThumbnail
            {
                Data = pngData,
                MimeType = DomainMimeType.Png
            };
        }

        var domainSheetSet = new DomainSheetSet()
        {
            Name = assetConversion.Name,
            ObjectId = assetConversion.AssetId,
            Properties = assetConversion.Properties,
            Thumbnail = thumbnail,
            ExternalProperties = assetConversion.ExternalProperties,
            SourceProperties = assetConversion.SourceProperties
        };

        return new ConversionResult(assetConversion.OrderNumber, new DomainObjects(domainSheetSet),
            pendingConversion.IsDesignAppObject, pendingConversion.ChangeType, null);
    }
}
