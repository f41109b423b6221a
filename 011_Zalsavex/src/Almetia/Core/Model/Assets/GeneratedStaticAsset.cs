/*
 * A static asset that also records what produced it: a service number, input and output property
 * documents, the input objects, a source object and a changeset id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Almetia.Core.Model.Assets
{
    public sealed class GeneratedStaticAsset : StaticAsset, IGeneratedAsset
    {
        public int GeneratingService { get; set; }
        public JsonDocument GeneratingInputProperties { get; set; }
        public List<GeneratingInputObject> GeneratingInputObjects { get; set; }
        public JsonDocument GeneratedOutputProperties { get; set; }
        public Guid? SourceReferenceObject { get; set; }
        public Guid? GeneratingChangesetId { get; set; }

        /// <summary>
        /// After the base sets the contents, each GeneratedFrom edge's PropertyBlob is deserialized
        /// into an input object, whose id is then taken from the edge's target. Blobs that
        /// deserialize to null are skipped. Inputs already present are kept, and new ones are
        /// appended.
        /// </summary>
        public override void AddEdges(IEnumerable<Edge> edges)
        {
            base.AddEdges(edges);
            GeneratingInputObjects ??= new List<GeneratingInputObject>();
            foreach (var edge in edges.Where(e => e.EdgeType == EdgeType.GeneratedFrom))
            {
                var io = JsonSerializer.Deserialize<GeneratingInputObject>(edge.PropertyBlob);
                if (io is not null)
                {
                    io.InputObjectId = edge.InObjectId;
                    GeneratingInputObjects.Add(io);
                }
            }
        }

        /// <summary>
        /// The clone shares the JSON documents and the input list with the original.
        /// </summary>
        public override IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null)
        {
            var t = template as GeneratedStaticAsset;
            var copy = (GeneratedStaticAsset)MemberwiseClone();
            copy.Name = t?.Name ?? Name + " Copy";
            copy.ObjectId = t?.ObjectId ?? mapper.MapId(ObjectId);
            return copy;
        }
    }
}
