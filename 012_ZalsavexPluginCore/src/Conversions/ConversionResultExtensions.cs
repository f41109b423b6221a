/*
 * Converts a conversion result's domain objects into an Almetia object collection, and turns the
 * thumbnail of the first converted asset into a PNG representation payload. The result-based
 * ToAlmetiaObjects hands its objects to the DomainObjects overload, which maps each one through
 * ObjectConverter.ToAlmetia. ApplyThumbnailRepresentationId finds the asset through
 * GetAssetWithThumbnail, writes the representation id onto that asset and returns the matching
 * representation with its bytes.
 */
using System.Buffers;
using Almetia.Core.Model;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.Converters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Core.Conversions;

public static class ConversionResultExtensions
{
    public static AlmetiaObjects ToAlmetiaObjects(this IConversionResult result)
    {
        result.ThrowIfNull(nameof(result));
        return ToAlmetiaObjects(result.Objects);
    }

    public static AlmetiaObjects ToAlmetiaObjects(this DomainObjects objects)
    {
        if (objects == null || objects.Count == 0)
        {
            return AlmetiaObjects.Empty;
        }

        // OfType keeps only results that are IAlmetiaObject and drops nulls, so the returned
        // collection can be smaller than the input.
        var convertedObject = objects.Select(ObjectConverter.ToAlmetia)
            .OfType<IAlmetiaObject>()
            .ToList();
        return new AlmetiaObjects(convertedObject);
    }

    public static DomainThreeDModelDynamicAsset? GetAssetWithThumbnail(this IConversionResult result)
    {
        var domainObject = result.Objects?.FirstOrDefault();
        // Only the first object is inspected, so an asset later in the list is never picked up
        // even if it has a thumbnail.
        if (domainObject is not DomainThreeDModelDynamicAsset asset
            || asset.Thumbnail?.Data == null)
        {
            return null;
        }

        return asset;
    }

    public static IEnumerable<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>> ApplyThumbnailRepresentationId(this IConversionResult result,
        IEnumerable<Guid> representationIds)
    {
        var theAsset = GetAssetWithThumbnail(result);
        if (theAsset?.Thumbnail?.Data == null)
        {
            return Enumerable.Empty<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>>();
        }

        // Only the first id is used, and FirstOrDefault yields Guid.Empty for an empty sequence,
        // which then goes through ThrowIfEmpty.
        var representationId = representationIds.FirstOrDefault();

        // This changes the asset held by the result itself, so later readers of the result see the
        // new thumbnail representation id.
        theAsset.ThumbnailRepresentationId = representationId.ThrowIfEmpty(nameof(representationIds));
        // The MIME type is always PNG; the bytes are not inspected.
        var representation =
            new DomainRepresentation
            {
                RepresentationId = representationId,
                MimeType = DomainMimeType.Png
            };
        return new[]
        {
            new KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>(representation, new ReadOnlySequence<byte>(theAsset.Thumbnail.Data))
        };
    }
}
