namespace Almetia.Core.Model;

/// <summary>
/// Generates Edge ObjectIds deterministically using the following hash strategy
/// Hash using Murmur3-128 to get 128 bit, and use these bytes as the Guid
/// Hash input for binary edges is <code>[InId[bytes 0-15] : Outid[bytes 16-31] : EdgeType[bytes 32-35]</code>
/// Hash input for unary edges is <code>[InId[bytes 0-15] : EdgeType[bytes 16-19] </code>
/// </summary>
public static class EdgeIdGenerator
{
    /// <summary>
    /// Generates a deterministic ObjectId for an Edge with both InId and OutId.
    /// </summary>
    /// <param name="inId">InObjectId of the edge</param>
    /// <param name="outId">OutObjectId of the edge</param>
    /// <param name="edgeType">EdgeType of the edge</param>
    public static Guid GenerateEdgeId(Guid inId, Guid outId, int edgeType)
        => GenerateEdgeIdImpl(inId, outId, edgeType);

    /// <summary>
    /// Generates a deterministic ObjectId for an Edge with only InId.
    /// No outId is specified when the edgetype is Refers or ModifiedBy
    /// </summary>
    /// <param name="objectId">InObjectId of the edge</param>
    /// <param name="edgeType">EdgeType of the edge</param>
    public static Guid GenerateEdgeId(Guid objectId, int edgeType)
        => GenerateEdgeIdImpl(objectId, null, edgeType);

    /// <summary>
    /// Generates a deterministic ObjectId for an Edge with both InId and OutId.
    /// </summary>
    /// <param name="inId">InObjectId of the edge</param>
    /// <param name="outId">OutObjectId of the edge</param>
    /// <param name="edgeType">EdgeType of the edge</param>
    public static Guid GenerateEdgeId(Guid inId, Guid outId, EdgeType edgeType)
        => GenerateEdgeIdImpl(inId, outId, (int)edgeType);

    /// <summary>
    /// Generates a deterministic ObjectId for an Edge with only InId.
    /// No outId is specified when the edgetype is Refers or ModifiedBy
    /// </summary>
    /// <param name="objectId">InObjectId of the edge</param>
    /// <param name="edgeType">EdgeType of the edge</param>
    public static Guid GenerateEdgeId(Guid objectId, EdgeType edgeType)
        => GenerateEdgeIdImpl(objectId, null, (int)edgeType);

    /// <summary>
    /// Implementation detail of the edge id generation
    /// </summary>
    private static Guid GenerateEdgeIdImpl(Guid inId, Guid? outId, int edgeType)
    {
        // The hash is read from o.Hash, so the stream only needs to discard the bytes it is given.
        using var o = new Murmur.MurmurOutputStream(
            Stream.Null,
            0,
            true,
            Murmur.AlgorithmType.Murmur128,
            Murmur.AlgorithmPreference.Auto);

        // The hashed input is 36 bytes for a binary edge (16 + 16 + 4) and 20 bytes for a unary
        // edge (16 + 4). Because the lengths differ, a unary edge cannot produce the same input as
        // any binary edge.
        o.Write(inId.ToByteArray(), 0, 16);
        if (outId != null)
            o.Write(((Guid)outId).ToByteArray(), 0, 16);
        // The int overloads and the EdgeType overloads produce the same id whenever the numeric
        // edge type value is equal.
        o.Write(BitConverter.GetBytes((int)edgeType), 0, 4);

        // The 16-byte Murmur128 hash becomes the Guid's bytes directly. The same inputs therefore
        // always give the same edge id.
        var guid = new Guid(o.Hash);

        return guid;
    }
}
