/*
 * Holds the inputs for fingerprint validation: the fingerprint to compare against, which must not
 * be null, a flag that forces checking, and a stored modification timestamp that lets an unchanged
 * asset skip validation.
 */
using System;
using Zalsavex.Plugin.Core.Models.Metadata;

namespace Zalsavex.Plugin.Core.Streaming
{
    public class FingerprintValidationOptions
    {
        public bool CheckFingerprints { get; set; }
        public Fingerprint CurrentFingerprint { get; }

        public DateTime? ModifiedTimestamp { get; set; }

        /// <summary>
        /// Checking is off by default here.
        /// </summary>
        public FingerprintValidationOptions(Fingerprint currentFingerprint) : this(false, currentFingerprint)
        {
        }

        public FingerprintValidationOptions(bool checkFingerprints, Fingerprint currentFingerprint)
        {
            currentFingerprint.ThrowIfNull(nameof(currentFingerprint));
            CheckFingerprints = checkFingerprints;
            CurrentFingerprint = currentFingerprint;
        }
    }
}
