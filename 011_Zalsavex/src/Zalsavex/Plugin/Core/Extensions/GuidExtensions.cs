using Google.Protobuf;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Extensions;

public static class GuidExtensions
{
    /// <summary>
    /// The id as protobuf bytes, big-endian as every id goes on the wire (see
    /// <see cref="GuidSerializationHelper"/>).
    /// </summary>
    public static ByteString ToByteString(this Guid guid) =>
        ByteString.CopyFrom(guid.ToBigEndianBytes());
}
