/*
 * Derives model IDs for persistence. In Zalsavex2 mode, the first big-endian byte of the Guid is
 * forced to zero. In the other mode, IDs pass through unchanged.
 */
using System;
using Google.Protobuf;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Utilities;

public static class PersistenceModelIdHelper
{
    public static readonly Guid SentinelEntityId = new("00000000-0000-4000-8000-000000000000");

    public static readonly ByteString SentinelEntityIdByteString = SentinelEntityId.ToByteString();

    public static Guid NewModelId(bool isZalsavex2) =>
        isZalsavex2
            ? ToPersistenceModelId(Guid.NewGuid(), true)
            : Guid.NewGuid();

    /// <summary>
    /// An empty objectId is replaced with a fresh ID instead of being converted.
    /// </summary>
    public static Guid ForModelAsset(Guid objectId, bool isZalsavex2) =>
        objectId != Guid.Empty
            ? ToPersistenceModelId(objectId, isZalsavex2)
            : NewModelId(isZalsavex2);

    public static Guid ToPersistenceModelId(Guid modelId, bool isZalsavex2)
    {
        if (!isZalsavex2)
        {
            return modelId;
        }

        var bigEndianBytes = GuidSerializationHelper.ToBigEndianBytes(modelId);

        // A Guid that already starts with 00 comes back unchanged, so applying this twice gives
        // the same result.
        if (bigEndianBytes[0] == 0x00)
        {
            return modelId;
        }

        // Byte 0 is the first two hex digits of the string form, so ab12cd34-… becomes 0012cd34-….
        bigEndianBytes[0] = 0x00;

        return GuidSerializationHelper.FromBigEndianBytes(bigEndianBytes);
    }

    public static Guid ToZalsavex2InstanceParentObjectId(this Guid parentObjectId, Guid modelAssetObjectId) =>
        parentObjectId == modelAssetObjectId && parentObjectId != Guid.Empty
            ? SentinelEntityId
            : parentObjectId;
}
