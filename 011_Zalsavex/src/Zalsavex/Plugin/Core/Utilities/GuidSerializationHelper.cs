using System;
using Google.Protobuf.Collections;

namespace Zalsavex.Plugin.Core.Utilities;

public static class GuidSerializationHelper
{
    /// <summary>
    /// Guid.ToByteArray stores the first three fields little-endian. Reversing them (4, 2 and 2
    /// bytes) gives the order of the text form, so "00112233-4455-6677-..." yields 00 11 22 33 44
    /// 55 66 77 ...
    /// </summary>
    public static byte[] ToBigEndianBytes(this Guid guid)
    {
        var bytes = guid.ToByteArray();

        // first 4 bytes
        Array.Reverse(bytes, 0, 4);

        // 2nd and 3rd
        Array.Reverse(bytes, 4, 2);
        Array.Reverse(bytes, 6, 2);

        return bytes;
    }

    /// <summary>
    /// This is the inverse of ToBigEndianBytes. The Guid constructor throws unless exactly 16 bytes
    /// remain.
    /// </summary>
    public static Guid FromBigEndianBytes(byte[] bytes)
    {
        // Make a copy of the array to avoid modifying the original
        var modifiedBytes = (byte[])bytes.Clone();

        // first 4 bytes
        Array.Reverse(modifiedBytes, 0, 4);

        // 2nd and 3rd
        Array.Reverse(modifiedBytes, 4, 2);
        Array.Reverse(modifiedBytes, 6, 2);

        return new Guid(modifiedBytes);
    }

    /// <summary>
    /// ToByteArray returns a new array, so the source ByteString is never altered.
    /// </summary>
    public static Guid FromBigEndianBytes(Google.Protobuf.ByteString bytes)
    {
        // Make a copy of the array to avoid modifying the original
        var modifiedBytes = bytes.ToByteArray();

        // first 4 bytes
        Array.Reverse(modifiedBytes, 0, 4);

        // 2nd and 3rd
        Array.Reverse(modifiedBytes, 4, 2);
        Array.Reverse(modifiedBytes, 6, 2);

        return new Guid(modifiedBytes);
    }
}
