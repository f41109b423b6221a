/*
 * Serialization formats for metadata; binary is the only member.
 */
namespace Zalsavex.Plugin.Core.Models.Metadata
{
    public enum SerializationMethod
    {
        Binary
    }
}
