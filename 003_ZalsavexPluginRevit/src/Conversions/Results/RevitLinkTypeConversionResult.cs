/*
 * An element conversion result for a link type that may offer one PNG thumbnail. The count is 1
 * only when IsZalsavex2 is on and GetAssetWithThumbnail finds an asset, and it is worked out again
 * on each read. MimeTypes and ApplyRepresentationIds both follow it, returning empty sequences at
 * zero. At one, MimeTypes returns Png and ApplyRepresentationIds hands the ids to
 * ApplyThumbnailRepresentationId.
 */
using System.Buffers;
using DomainMimeType = Zalsavex.Plugin.Core.Models.Domain.DomainMimeType;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;

namespace Zalsavex.Plugin.Revit.Conversions.Results;

using Core = Zalsavex.Plugin.Core;

internal class RevitLinkTypeConversionResult : RevitElementConversionResult, IAlmetiaRepresentable
{
    /// <summary>
    /// Held only to read IsZalsavex2 for the thumbnail count.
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
            // 0 gives an empty array and 1 gives one Png entry.
            if (RepresentationsQuantity <= 0)
                return Array.Empty<DomainMimeType>();

            return new[] { DomainMimeType.Png };
        }
    }

    /// <summary>
    /// The element result base receives the rest and keeps its default isDesignAppObject of true;
    /// artifacts defaults to null and the options must be non-null.
    /// </summary>
    public RevitLinkTypeConversionResult(
        List<int> conversionOrder,
        Autodesk.Revit.DB.Element element,
        DomainObjects objects,
        DomainChangeType changeType,
        CorePluginOptions corePluginOptions,
        List<DomainArtifact> artifacts = null
    ) : base(conversionOrder, element, objects, changeType, artifacts) =>
        CorePluginOptions = corePluginOptions.ThrowIfNull();

    public IEnumerable<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>> ApplyRepresentationIds(
        IEnumerable<Guid> representationIds)
    {
        // No thumbnail means passed ids are ignored and an empty sequence is returned instead of
        // an error.
        if (RepresentationsQuantity == 0)
            return Enumerable.Empty<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>>();

        // Id checks, assignment and the returned pairs come from the shared thumbnail extension.
        return this.ApplyThumbnailRepresentationId(representationIds);
    }
}
