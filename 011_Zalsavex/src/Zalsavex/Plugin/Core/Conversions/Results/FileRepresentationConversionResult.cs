/*
 * Wraps a single converted asset object together with the file bytes that form its one
 * representation, reported under one MIME type. The caller supplies exactly one representation ID;
 * ApplyRepresentationIds then returns the representation paired with the bytes and, when the
 * object is a static asset, records the representation on it too.
 */
using System.Buffers;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Conversions.Results;

/// <summary>
/// Represents the result of a conversion to an Asset Model Representation as a file of a specified MIME type.
/// </summary>
public class FileRepresentationConversionResult : ConversionResult, IAlmetiaRepresentable
{
    private readonly DomainMimeType mimeType;
    private readonly ReadOnlySequence<byte> fileBytes;

    public int RepresentationsQuantity { get; } = 1;

    public IEnumerable<DomainMimeType> MimeTypes => Enumerable.Repeat(mimeType, RepresentationsQuantity);

    public FileRepresentationConversionResult(
        ReadOnlySequence<byte> bytes,
        DomainMimeType mimeType,
        List<int> orderNumber,
        DomainObject assetObject,
        bool isDesignAppObject,
        DomainChangeType changeType,
        List<DomainArtifact>? artifacts = null)
    : base(orderNumber, new DomainObjects(assetObject), isDesignAppObject, changeType, artifacts)
    {
        fileBytes = bytes;
        this.mimeType = mimeType;
    }

    /// <inheritdoc />
    public IEnumerable<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>> ApplyRepresentationIds(
        IEnumerable<Guid> representationIds)
    {
        // Exactly one ID is accepted, matching RepresentationsQuantity; zero or two IDs throw
        // before anything is written.
        if (representationIds.Count() != RepresentationsQuantity)
            throw new ArgumentException("Invalid quantity of representation ids.");

        var id = representationIds.First();

        id.ThrowIfEmpty();

        var representation = new DomainRepresentation
        {
            RepresentationId = id,
            MimeType = mimeType
        };

        // The static asset gets its own representation instance with the same ID and MIME type,
        // replacing any list it held; other object types are left untouched.
        if (Objects[0] is DomainStaticAsset staticAsset)
        {
            staticAsset.PropertyBlobRepresentations = [
                new DomainRepresentation {
                    RepresentationId = id,
                    MimeType = mimeType
                }];
        }

        return
        [
            new KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>(representation, fileBytes)
        ];
    }
}
