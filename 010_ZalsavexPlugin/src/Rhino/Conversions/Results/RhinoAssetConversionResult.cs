/*
 * Wraps a base conversion result so it can offer at most one PNG representation. The count comes
 * from the Zalsavex2 flag in the injected plugin options together with whether an asset with a
 * thumbnail is found. Both the MIME-type list and the applying of representation ids depend on
 * that count.
 */
using System.Buffers;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Validation;

namespace Zalsavex.Plugin.Rhino.Conversions.Results;

public class RhinoAssetConversionResult : ConversionResult, IAlmetiaRepresentable
{
    public RhinoAssetConversionResult(
        List<int> orderNumber,
        DomainObjects objects,
        bool isDesignAppObject,
        DomainChangeType changeType,
        CorePluginOptions corePluginOptions,
        List<DomainArtifact>? artifacts = null)
        : base(orderNumber, objects, isDesignAppObject, changeType, artifacts)
    {
        // The options are checked here because RepresentationsQuantity reads them on every call.
        CorePluginOptions = corePluginOptions.ThrowIfNull(nameof(corePluginOptions));
    }

    private CorePluginOptions CorePluginOptions { get; }

    /// <summary>
    /// Only Zalsavex2 results that have an asset with a thumbnail expose a single PNG representation.
    /// Otherwise the result exposes none.
    /// </summary>
    public int RepresentationsQuantity =>
        CorePluginOptions.IsZalsavex2 && this.GetAssetWithThumbnail() is not null ? 1 : 0;

    public IEnumerable<DomainMimeType> MimeTypes =>
        RepresentationsQuantity <= 0
            ? []
            : [DomainMimeType.Png];

    public IEnumerable<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>> ApplyRepresentationIds(
        IEnumerable<Guid> representationIds)
    {
        // When the count is zero, no ids are used and an empty sequence is returned. Otherwise
        // assigning the ids to the thumbnail is handed to the ApplyThumbnailRepresentationId
        // extension.
        return RepresentationsQuantity == 0
            ? []
            : this.ApplyThumbnailRepresentationId(representationIds);
    }
}
