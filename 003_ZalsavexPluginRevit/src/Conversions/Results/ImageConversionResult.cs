/*
 * Wraps one asset object with its image bytes and pixel size as an element conversion result that
 * always offers exactly one PNG representation. ApplyRepresentationIds takes exactly one id and
 * builds a PNG representation from it. When the asset is a static asset, it also points the
 * asset's blob representations at that same id. It then returns that representation paired with
 * the image bytes, so the bytes can be stored under the given id.
 */
using System.Buffers;
using System.Drawing;
using System.Runtime.InteropServices;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;
using DomainMimeType = Zalsavex.Plugin.Core.Models.Domain.DomainMimeType;

namespace Zalsavex.Plugin.Revit.Conversions.Results;

public class ImageConversionResult : RevitElementConversionResult, IAlmetiaRepresentable
{
    public Size Size { get; }

    public ReadOnlySequence<byte> ImageBytes { get; }

    /// <summary>
    /// Fixed at 1 whatever the options, unlike the thumbnail results gated by IsZalsavex2.
    /// </summary>
    public int RepresentationsQuantity => 1; // We must send one picture in one thumbnail

    /// <summary>
    /// Repeat with a count of 1 yields a single Png entry.
    /// </summary>
    public IEnumerable<DomainMimeType> MimeTypes => Enumerable.Repeat(DomainMimeType.Png, RepresentationsQuantity);

    /// <summary>
    /// The asset object is wrapped in a new DomainObjects for the base, so it is the first and only
    /// item of Objects.
    /// </summary>
    public ImageConversionResult(
        List<int> conversionOrder,
        Autodesk.Revit.DB.Element element,
        DomainObject assetObject,
        ReadOnlySequence<byte> imageBytes,
        Size size,
        DomainChangeType changeType,
        List<DomainArtifact> artifacts
    ) : base(conversionOrder, element, new(assetObject), changeType, artifacts)
    {
        // Empty image bytes throw here, so every result carries a picture.
        imageBytes.ThrowIfEmpty();
        ImageBytes = imageBytes;
        Size = size;
    }

    public IEnumerable<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>> ApplyRepresentationIds(IEnumerable<Guid> representationIds)
    {
        // Count() walks the whole sequence. Any count other than 1, zero included, throws before
        // anything is changed.
        if (representationIds.Count() != RepresentationsQuantity)
            throw new ArgumentException("Invalid quantity of representation ids.");

        var repId = representationIds.First();
        // Guid.Empty is rejected as an id.
        repId.ThrowIfEmpty();

        var representation = new DomainRepresentation
        {
            RepresentationId = repId,
            MimeType = DomainMimeType.Png
        };

        // Only a DomainStaticAsset gets its blob representations replaced, with a one-item array
        // holding a separate representation that has the same id and PNG type. Other object kinds
        // are left untouched, but the pair is still returned.
        if (Objects.First() is DomainStaticAsset asset)
            asset.PropertyBlobRepresentations = new[] { new DomainRepresentation
            {
                RepresentationId = repId,
                MimeType = DomainMimeType.Png
            } };

        // The single pair ties the representation to ImageBytes.
        return new List<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>>
        {
            new KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>(representation, ImageBytes)
        };
    }
}
