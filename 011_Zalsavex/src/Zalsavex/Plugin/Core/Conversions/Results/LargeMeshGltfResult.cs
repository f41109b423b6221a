/*
 * Decorates another conversion result: all IConversionResult members read through to the wrapped
 * source, while the representation slots put one glTF entry per large mesh ahead of the source's
 * own slots when the source is representable. ApplyRepresentationIds splits the ID list the same
 * way, attaching each leading ID to its mesh and handing the rest to the source.
 */
using System.Buffers;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Conversions.Results;

/// <summary>
/// Composite conversion result: emits in-memory meshes as glTF representations first (N slots),
/// then delegates to the wrapped result for its remaining representations.
/// </summary>
public class LargeMeshGltfResult : IConversionResult, IAlmetiaRepresentable
{
    private readonly IConversionResult source;
    private readonly IAlmetiaRepresentable? sourceRepresentable;
    private readonly IList<(DomainMesh Mesh, ReadOnlySequence<byte> GlbBytes)> largeMeshes;

    public List<int> OrderNumber => source.OrderNumber;

    public DomainObjects Objects => source.Objects;

    public bool IsDesignAppObject => source.IsDesignAppObject;

    public List<DomainArtifact> Artifacts => source.Artifacts;

    public bool IsAssetClearConversion => source.IsAssetClearConversion;

    public DomainChangeType ChangeType => source.ChangeType;

    /// <inheritdoc cref="IAlmetiaRepresentable.RepresentationsQuantity"/>
    public int RepresentationsQuantity { get; }

    /// <inheritdoc cref="IAlmetiaRepresentable.MimeTypes"/>
    public IEnumerable<DomainMimeType> MimeTypes { get; }

    public LargeMeshGltfResult(IConversionResult source, IList<(DomainMesh Mesh, ReadOnlySequence<byte> GlbBytes)> largeMeshes)
    {
        this.source = source;
        sourceRepresentable = source as IAlmetiaRepresentable;
        this.largeMeshes = largeMeshes;

        // Counts and MIME types are fixed here; with two large meshes and a source reporting one
        // file representation, the quantity is 3 and the types are glTF, glTF, then the source's
        // type.
        RepresentationsQuantity = largeMeshes.Count;
        MimeTypes = Enumerable.Repeat(DomainMimeType.Gltf, largeMeshes.Count);

        if (sourceRepresentable is not null)
        {
            RepresentationsQuantity += sourceRepresentable.RepresentationsQuantity;
            MimeTypes = MimeTypes.Concat(sourceRepresentable.MimeTypes);
        }
    }

    /// <inheritdoc />
    public IEnumerable<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>> ApplyRepresentationIds(
        IEnumerable<Guid> representationIds)
    {
        if (representationIds.Count() != RepresentationsQuantity)
            throw new ArgumentException("Invalid quantity of representation ids.");

        var representations = new List<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>>();

        // IDs are consumed in order: for IDs a, b, c in the example above, a goes to mesh 0, b to
        // mesh 1, and c is passed on to the source, whose own count check then sees exactly one
        // ID.
        for (var i = 0; i < largeMeshes.Count; i++)
        {
            var id = representationIds.Skip(i).First();

            id.ThrowIfEmpty();

            var representation = new DomainRepresentation
            {
                RepresentationId = id,
                MimeType = DomainMimeType.Gltf
            };

            // Each mesh's blob representation list is replaced by the single glTF representation
            // that is also returned with its bytes.
            largeMeshes[i].Mesh.PropertyBlobRepresentations = [representation];
            representations.Add(new KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>(representation, largeMeshes[i].GlbBytes));
        }

        if (sourceRepresentable is not null)
            representations.AddRange(sourceRepresentable.ApplyRepresentationIds(representationIds.Skip(largeMeshes.Count)));

        return representations;
    }
}
