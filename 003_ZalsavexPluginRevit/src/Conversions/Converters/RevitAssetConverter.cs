/*
 * Builds a DomainSheetSet from a RevitAssetConversion whose data is already gathered, copying
 * name, id, properties and external and source properties, and wrapping any thumbnail bytes as a
 * PNG thumbnail. The result keeps the pending conversion's change type.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using System.Buffers;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converter for Revit asset objects.
/// </summary>
internal class RevitAssetConverter : IObjectConverter
{
    public bool CanConvert(IPendingConversion pendingConversion)
    {
        pendingConversion.ThrowIfNull();
        // Unlike the main-thread converters, this one does not dispatch and runs on the calling
        // thread.
        return pendingConversion.IsType<RevitAssetConversion>();
    }

    public IConversionResult Convert(IPendingConversion pendingConversion)
    {
        var assetConversion = (RevitAssetConversion)pendingConversion;

        DomainThumbnail? thumbnail = null;
        if (assetConversion.ThumbnailBytes.HasValue)
        {
            // ToArray copies the memory into a new array for the domain object; without a value
            // the thumbnail stays null.
            byte[] data = assetConversion.ThumbnailBytes.Value.ToArray();
            thumbnail = new DomainThumbnail
            {
                Data = data,
                MimeType = DomainMimeType.Png,
            };
        }

        var domainObject = new DomainSheetSet
        {
            Name = assetConversion.Name,
            ObjectId = assetConversion.AssetId,
            Properties = assetConversion.Properties,
            Thumbnail = thumbnail,
            ExternalProperties = assetConversion.ExternalProperties,
            SourceProperties = assetConversion.SourceProperties
        };
        return new ConversionResult(
            assetConversion.OrderNumber,
            new DomainObjects(domainObject),
            pendingConversion.IsDesignAppObject,
            pendingConversion.ChangeType,
            null,
            false);
    }
}
