/*
 * A conversion result for a document asset that may offer one PNG thumbnail.
 * RepresentationsQuantity is worked out on each read from the IsZalsavex2 option and whether
 * GetAssetWithThumbnail finds an asset. MimeTypes and ApplyRepresentationIds both follow that
 * count: at zero they return empty sequences, and at one they expose Png and hand the ids to
 * ApplyThumbnailRepresentationId.
 */
using System.Buffers;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using DomainMimeType = Zalsavex.Plugin.Core.Models.Domain.DomainMimeType;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;

namespace Zalsavex.Plugin.Revit.Conversions.Results;

using Core = Zalsavex.Plugin.Core;

internal class RevitDocumentAssetConversionResult : ConversionResult, IAlmetiaRepresentable
{
    /// <summary>
    /// Kept only to gate the thumbnail through IsZalsavex2.
    /// </summary>
    private Core.Options.CorePluginOptions CorePluginOptions { get; }

    /// <summary>
    /// One thumbnail only when IsZalsavex2 is on and an asset with a thumbnail exists, otherwise zero.
    /// </summary>
    public int RepresentationsQuantity => CorePluginOptions.IsZalsavex2 && this.GetAssetWithThumbnail() != null ? 1 : 0;

    public IEnumerable<DomainMimeType> MimeTypes
    {
        get
        {
            // The property yields only 0 or 1, so this test returns empty for 0, and 1 gives a
            // single Png entry.
            if (RepresentationsQuantity <= 0)
                return Array.Empty<DomainMimeType>();

            return new[] { DomainMimeType.Png };
        }
    }

    /// <summary>
    /// artifacts defaults to null and isAssetClearConversion to false, and both go to the base;
    /// corePluginOptions is required.
    /// </summary>
    public RevitDocumentAssetConversionResult(
        List<int> orderNumber,
        DomainObjects objects,
        bool isDesignAppObject,
        DomainChangeType changeType,
        CorePluginOptions corePluginOptions,
        List<DomainArtifact> artifacts = null,
        bool isAssetClearConversion = false
    ) : base(orderNumber, objects, isDesignAppObject, changeType, artifacts, isAssetClearConversion) =>
        CorePluginOptions = corePluginOptions.ThrowIfNull();

    public IEnumerable<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>> ApplyRepresentationIds(IEnumerable<Guid> representationIds)
    {
        // With no thumbnail, any ids passed in are ignored and an empty sequence comes back rather
        // than an error. For example, IsZalsavex2 off gives 0 even when a thumbnail asset exists.
        if (RepresentationsQuantity == 0)
            return Enumerable.Empty<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>>();

        // Otherwise the shared ApplyThumbnailRepresentationId extension checks and assigns the ids
        // and builds the returned pairs.
        return this.ApplyThumbnailRepresentationId(representationIds);
    }
}
