using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;
using Almetia.Core.Model.Graph;
using Almetia.Core.Serialization.Json.Serializer;

namespace Almetia.Core.Serialization.Json.REST;

/// <summary>
/// At least one of StartObjectIds or StartObjectTypes must select start nodes; the empty lists the
/// attribute allows leave it to that other field.
/// </summary>
public sealed class GraphRequest
{
    /// <summary>
    /// Optional ChangesetId to query.
    /// </summary>
    public Guid? ChangesetId { get; set; }

    /// <summary>
    /// Node Ids to start the graph traversal from. If these are not specified start
    /// nodes by ObjectTypes must be used.
    /// </summary>
    [AllowEmptyEnumerable]
    public IEnumerable<Guid>? StartObjectIds { get; set; }

    /// <summary>
    /// Node types to start the graph traversal from.. If these are not specified start
    /// nodes by ObjectIds must be used.
    /// </summary>
    [AllowEmptyEnumerable]
    public IEnumerable<int>? StartObjectTypes { get; set; }

    /// <summary>
    /// Edge types to traverse. If not specified all edge types will be traversed.
    /// </summary>
    public List<int>? EdgeTypesToTraverse { get; set; }

    /// <summary>
    /// Node types for which to get the links. If not specified all node types will be returned.
    /// </summary>
    [AllowEmptyEnumerable]
    public IEnumerable<int>? EndObjectType { get; set; }

    /// <summary>
    /// Optional KNode field configuring how relationships should be traversed from the start nodes.
    /// Default by Outgoing.
    /// </summary>
    [JsonConverter(typeof(KNodeGraphTraversalDirectionConverter))]
    public GraphTraversalDirection TraversalDirection { get; set; } = GraphTraversalDirection.Outgoing;
}
