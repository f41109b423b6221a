using Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.REST;

/// <summary>
/// Both maps hold comment Ids that refer to entries in Comments.
/// </summary>
public class CommentsResponse
{
    /// <summary>
    /// Collection of comments
    /// </summary>
    public IEnumerable<IAlmetiaObject> Comments { get; set; } = null!;

    /// <summary>
    /// Dictionary that maps AssetInstance Id to a collection of comment Ids that are children to it.
    /// </summary>
    public IDictionary<Guid, List<Guid>> CommentAssetInstanceIds { get; set; } = null!;

    /// <summary>
    /// Dictionary that maps board Id to a collection of comment Ids that are children to it.
    /// </summary>
    public IDictionary<Guid, List<Guid>> CommentBoardIds { get; set; } = null!;
}
