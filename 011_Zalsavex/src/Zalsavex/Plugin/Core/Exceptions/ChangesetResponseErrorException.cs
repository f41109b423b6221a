/*
 * Exception recording the model asset id and the highest known version sent, along with a message
 * and an optional inner exception.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions;

public class ChangesetResponseErrorException(Guid modelAssetId, int maxKnownVersionSent, string message, Exception? innerException = null)
: Exception(message, innerException)
{
    public Guid ModelAssetId { get; } = modelAssetId;
    public int MaxKnownVersionSent { get; } = maxKnownVersionSent;
}
