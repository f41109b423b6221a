/*
 * Changeset response failure that records the model asset id and the highest known version sent;
 * the inner exception is optional.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions
{
    public class ChangesetResponseErrorException : Exception
    {
        public Guid ModelAssetId { get; }

        public int MaxKnownVersionSent { get; }

        public ChangesetResponseErrorException(Guid modelAssetId, int maxKnownVersionSent, string message, Exception? innerException = null) : base(message, innerException)
        {
            ModelAssetId = modelAssetId;
            MaxKnownVersionSent = maxKnownVersionSent;
        }
    }
}
