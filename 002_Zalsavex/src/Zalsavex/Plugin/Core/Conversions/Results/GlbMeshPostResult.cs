/*
 * Result of geometry post-processing that provides one GLB representation per mesh. It can also
 * chain the representations of a source representable. RepresentationsQuantity and MimeTypes count
 * the meshes first and then the representable's entries. ApplyRepresentationIds hands out ids in
 * the same order.
 */
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Core.Conversions.Results
{
  public class GlbMeshPostResult : MeshPostResultBase, IAlmetiaRepresentable
  {
    public IList<ReadOnlySequence<byte>> GlbMeshBytes { get; }
    public int RepresentationsQuantity { get; }
    public IEnumerable<MimeType> MimeTypes { get; }

    /// <summary>
    /// Example: two meshes plus a FileRepresentationConversionResult give a quantity of 2 + 1 = 3.
    /// The MIME types are then [GLB, GLB, file type].
    /// </summary>
    public GlbMeshPostResult(IConversionResult conversionResult, IAlmetiaRepresentable representable, IList<Mesh> meshes, IList<ReadOnlySequence<byte>> meshesBytes, ChangeType changeType) : base(conversionResult, representable, meshes, changeType)
    {
      // Indexed in step with meshes, so meshesBytes[i] must be the bytes of meshes[i].
      GlbMeshBytes = meshesBytes;
      RepresentationsQuantity = meshes.Count;
      MimeTypes = Enumerable.Repeat(MimeType.MODEL___GLTF_BINARY, RepresentationsQuantity);
      if (representable != null)
      {
        RepresentationsQuantity += representable.RepresentationsQuantity;
        MimeTypes = MimeTypes.Concat(representable.MimeTypes);
      }
    }

    /// <summary>
    /// With ids [a, b, c] and two meshes, a goes to mesh 0 and b to mesh 1. The slice [c] is passed
    /// to the source representable. A count other than RepresentationsQuantity throws before any
    /// mesh is changed.
    /// </summary>
    public IEnumerable<KeyValuePair<Representation, ReadOnlySequence<byte>>> ApplyRepresentationIds(IEnumerable<Guid> representationIds)
    {
      if (representationIds.Count() != RepresentationsQuantity)
      {
        throw new ArgumentException("Invalid quantity of representation ids.");
      }
      var pairs = new List<KeyValuePair<Representation, ReadOnlySequence<byte>>>();
      for (int i = 0; i < Meshes.Count; i++)
      {
        Guid representationId = representationIds.Skip(i).First();
        representationId.ThrowIfEmpty("id");

        Representation representation = new Representation()
        {
          RepresentationId = representationId,
          MimeType = MimeTypes.First().ToMimeString()
        };
        // Replaces any earlier representations on the mesh with this one.
        Meshes[i].PropertyBlobRepresentations = new Representation[]
        {
          representation
        };

        pairs.Add(new KeyValuePair<Representation, ReadOnlySequence<byte>>(representation, GlbMeshBytes[i]));
      }
      if (SourceRepresentable != null)
      {
        // The ids left after the meshes go to the chained representable, which checks its own
        // count.
        pairs.AddRange(SourceRepresentable.ApplyRepresentationIds(representationIds.Skip(Meshes.Count)));
      }
      return pairs;
    }
  }
}
