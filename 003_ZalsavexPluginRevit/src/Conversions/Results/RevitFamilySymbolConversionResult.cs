/*
 * An element conversion result for a family symbol that also carries further pending conversions
 * to be run, and may offer one PNG thumbnail. The thumbnail count is worked out on each read: 1
 * only when IsZalsavex2 is on and GetAssetWithThumbnail finds an asset, otherwise 0. MimeTypes and
 * ApplyRepresentationIds both follow that count. At zero they return empty sequences, and at one
 * they return Png and defer to ApplyThumbnailRepresentationId.
 */
using System.Buffers;
using DomainMimeType = Zalsavex.Plugin.Core.Models.Domain.DomainMimeType;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Revit.Conversions.Pending;

namespace Zalsavex.Plugin.Revit.Conversions.Results;

using Core = Zalsavex.Plugin.Core;

internal class RevitFamilySymbolConversionResult : RevitElementConversionResult, IPendingConversionResult, IAlmetiaRepresentable
{
    /// <summary>
    /// Settable and not null-checked; the constructor stores whatever sequence it receives, null
    /// included.
    /// </summary>
    public IEnumerable<IPendingConversion> PendingConversions { get; set; }

    /// <summary>
    /// Read only to gate the thumbnail count.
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
            // At 0 an empty array is returned; at 1 a single Png entry is returned.
            if (RepresentationsQuantity <= 0)
                return Array.Empty<DomainMimeType>();

            return new[] { DomainMimeType.Png };
        }
    }

    /// <summary>
    /// The first five values go to the element result base, which applies its default
    /// isDesignAppObject of true, and artifacts defaults to null.
    /// </summary>
    public RevitFamilySymbolConversionResult(
        List<int> conversionOrder,
        Autodesk.Revit.DB.Element element,
        DomainObjects objects,
        IEnumerable<IPendingConversion> pendingConversions,
        DomainChangeType changeType,
        CorePluginOptions corePluginOptions,
        List<DomainArtifact> artifacts = null
        ) : base(conversionOrder, element, objects, changeType, artifacts)
    {
        PendingConversions = pendingConversions;
        // The options are required, since every read of RepresentationsQuantity depends on them.
        CorePluginOptions = corePluginOptions.ThrowIfNull();
    }

    public IEnumerable<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>> ApplyRepresentationIds(IEnumerable<Guid> representationIds)
    {
        // When the count is 0, the ids are ignored and nothing is returned. For example,
        // IsZalsavex2 on but no asset with a thumbnail still gives 0.
        if (RepresentationsQuantity == 0)
            return Enumerable.Empty<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>>();

        // With one thumbnail, the shared extension assigns the ids and builds the pairs.
        return this.ApplyThumbnailRepresentationId(representationIds);
    }
}
