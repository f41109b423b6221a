namespace Zalsavex.Plugin.Core.Serialization;

/// <summary>
/// Used to initialize a <see cref="CacheSerializable{T}"/> object with parameters for the deserialization.
/// </summary>
public class DeserializationArguments
{
    /// <summary>
    /// Current cache version used for deserialization.
    /// </summary>
    public int CacheVersion { get; set; }
}
