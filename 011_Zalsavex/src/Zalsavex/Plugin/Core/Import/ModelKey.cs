/*
 * Identifies a model at a given version by pairing a Guid with an int, with value equality and
 * hashing over both parts, so it can key dictionaries such as the per-model store map.
 */
using System;

namespace Zalsavex.Plugin.Core.Import;

public readonly struct ModelKey : IEquatable<ModelKey>
{
	public ModelKey(Guid modelId, int version)
	{
		ModelId = modelId;
		Version = version;
	}

	public Guid ModelId { get; }
	public int Version { get; }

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

	public override string ToString()
	{
		// Formats as id@version; for example, version 3 gives the Guid text followed by @3.
		return $"{ModelId}@{Version}";
	}

	public static bool operator ==(ModelKey left, ModelKey right)
	{
		return left.Equals(right);
	}

	public static bool operator !=(ModelKey left, ModelKey right)
	{
		return !(left == right);
	}
}
