/*
 * Identifies a model by id and version, so two versions of one model are separate keys in the
 * scheduler's dictionaries and sets.
 */
namespace Zalsavex.Plugin.Core.Import;

public readonly struct ModelKey : IEquatable<ModelKey>
{
    public Guid ModelId { get; }
    public int Version { get; }

    public ModelKey(Guid modelId, int version)
    {
        ModelId = modelId;
        Version = version;
    }

    /// <summary>
    /// Equality and GetHashCode both use id and version, which keeps them consistent when the key
    /// is used in dictionaries and sets.
    /// </summary>
    public bool Equals(ModelKey other)
    {
        return ModelId == other.ModelId && Version == other.Version;
    }

    public override bool Equals(object? obj)
    {
        return obj is ModelKey other && Equals(other);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(ModelId, Version);
    }

    public override string ToString() => $"{ModelId}@{Version}";

    public static bool operator ==(ModelKey left, ModelKey right) => left.Equals(right);
    public static bool operator !=(ModelKey left, ModelKey right) => !(left == right);
}
