/*
 * Converts conversion results into AlmetiaObjects collections, and turns a result's thumbnail into
 * a PNG representation keyed by a supplied id. ApplyThumbnailRepresentationId depends on
 * GetAssetWithThumbnail. That method returns the first object only when it is a
 * DomainThreeDModelDynamicAsset whose thumbnail holds data. Otherwise callers get null or an empty
 * sequence.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Model;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.Converters;

namespace Zalsavex.Plugin.Core.Conversions;

public static class ConversionResultExtensions
{
    /// <summary>
    /// Throws on a null result, then delegates to the DomainObjects overload, which handles empty
    /// results.
    /// </summary>
    public static AlmetiaObjects ToAlmetiaObjects(this IConversionResult result)
    {
        ValidationExtensions.ThrowIfNull(result, nameof(result));

        return result.Objects.ToAlmetiaObjects();
    }
    
    /// <summary>
    /// Null or empty input gives the shared Empty instance; objects that do not convert to
    /// IAlmetiaObject are dropped.
    /// </summary>
    public static AlmetiaObjects ToAlmetiaObjects(this DomainObjects? objects)
    {
        if (objects == null || objects.Count == 0)
            return AlmetiaObjects.Empty;
        
        return new AlmetiaObjects(objects.Select(ObjectConverter.ToAlmetia).OfType<IAlmetiaObject>().ToList());
    }

    public static DomainThreeDModelDynamicAsset GetAssetWithThumbnail(this IConversionResult result)
    {
        // Only the first object is examined, so a thumbnail asset at any later position yields
        // null.
        var asset = result.Objects?.FirstOrDefault() as DomainThreeDModelDynamicAsset;

        if (asset?.Thumbnail?.Data == null)
        {

            return null;
        }

        return asset;
    }
    
    public static IEnumerable<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>> ApplyThumbnailRepresentationId(this IConversionResult result, IEnumerable<Guid> representationIds)
    {
        var asset = GetAssetWithThumbnail(result);

        if (asset?.Thumbnail?.Data == null)
        {
            return Enumerable.Empty<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>>();
        }

        // Only the first id is used; an empty sequence gives Guid.Empty, which goes to
        // ThrowIfEmpty.
        var id = representationIds.FirstOrDefault();

        // The asset is changed here as a side effect, before the returned pair is built.
        asset.ThumbnailRepresentationId = id.ThrowIfEmpty(nameof(representationIds));

        // The single pair always labels the thumbnail bytes as PNG, whatever the bytes hold.
        return new[]
        {
            new KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>(
                new DomainRepresentation()
                {
                    RepresentationId = id,
                    MimeType = DomainMimeType.Png
                },
                new ReadOnlySequence<byte>(asset.Thumbnail.Data))
        };
    }

}
