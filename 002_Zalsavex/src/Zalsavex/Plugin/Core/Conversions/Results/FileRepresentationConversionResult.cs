/*
 * Attaches a file's bytes to a converted static asset as one blob representation of a single MIME
 * type. ApplyRepresentationIds accepts exactly one id. It builds the representation, sets it on
 * the first Almetia object and returns that representation paired with the bytes to upload.
 */
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Core.Conversions.Results
{
  public class FileRepresentationConversionResult : ConversionResult, IAlmetiaRepresentable
  {
    private readonly MimeType type;
    public ReadOnlySequence<byte> fileBytes;
    /// <summary>
    /// Repeats the single type RepresentationsQuantity times, which gives one entry.
    /// </summary>
    public IEnumerable<MimeType> MimeTypes => Enumerable.Repeat(type, RepresentationsQuantity);
    public int RepresentationsQuantity { get; } = 1;

    public FileRepresentationConversionResult(
      ReadOnlySequence<byte> bytes,
      MimeType type,
      List<int> orderNumber,
      IAlmetiaObject almetiaObject, bool isDesignAppObject,
      ChangeType changeType,
      List<Artifact> artifacts = default)
        : base(orderNumber, almetiaObject, isDesignAppObject, changeType, artifacts)
    {
      fileBytes = bytes;
      this.type = type;
    }

    public IEnumerable<KeyValuePair<Representation, ReadOnlySequence<byte>>> ApplyRepresentationIds(IEnumerable<Guid> representationIds)
    {
      // Count() enumerates the ids. Passing zero ids or two or more ids throws, so a caller such
      // as GlbMeshPostResult must pass exactly the remaining slice.
      if (representationIds.Count() != RepresentationsQuantity)
      {
        throw new ArgumentException("Invalid quantity of representation ids.");
      }

      var mainId = representationIds.First();
      mainId.ThrowIfEmpty("id");

      var representation = new Representation
      {
        RepresentationId = mainId,
        MimeType = type.ToMimeString()
      };

      // The first Almetia object must be a StaticAsset, or the cast throws InvalidCastException.
      // An empty collection makes First throw.
      var asset = (StaticAsset)AlmetiaObjects.First();
      asset.PropertyBlobRepresentations = new Representation[] { representation };
      // For ids [g] this returns one pair: a representation with id g and this MIME type, together
      // with fileBytes.
      return new List<KeyValuePair<Representation, ReadOnlySequence<byte>>>()
        {
          new KeyValuePair<Representation, ReadOnlySequence<byte>>(representation, fileBytes)
        };
    }
  }
}
