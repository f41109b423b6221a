/*
 * Checks a stored asset fingerprint and document ID against the current machine and document, and
 * throws when they disagree. GetFingerprint fills only the MacAddress field, and it fills it from
 * ComputerUUIDProvider.GetUUID() rather than from a network adapter. ValidateFingerprintsOrThrow
 * passes the asset's stored fingerprint and the caller's current one to Match. It throws only when
 * Match reports Mismatch.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.Metadata;
using System;

namespace Zalsavex.Plugin.Core.Utilities
{
    public static class FingerprintHelper
    {
        /// <summary>
        /// Get the computer fingerprint.
        /// </summary>
        public static Fingerprint GetFingerprint()
        {
            // Only MacAddress is set, so MacAddress is the only value a later Match call can
            // compare.
            return new Fingerprint
            {
                MacAddress = ComputerUUIDProvider.GetUUID(),
            };
        }

        /// <summary>
        /// Checks an asset fingerprint against the computer fingerprint.
        /// </summary>
        /// <param name="firstFingerprint">The first fingerprint to check.</param>
        /// <param name="secondFingerprint">The second fingerprint to check.</param>
        public static FingerprintComparisonResult Match(Fingerprint firstFingerprint, Fingerprint secondFingerprint)
        {
            firstFingerprint.ThrowIfNull(nameof(firstFingerprint));
            secondFingerprint.ThrowIfNull(nameof(secondFingerprint));

            // The result depends on MacAddress equality alone, and Match returns only Match or
            // Mismatch.
            if (firstFingerprint.MacAddress == secondFingerprint.MacAddress)
            {
                return FingerprintComparisonResult.Match;
            }

            return FingerprintComparisonResult.Mismatch;
        }

        public static void ValidateFingerprintsOrThrow(DomainThreeDModelDynamicAsset asset, Fingerprint currentFingerprint)
        {
            var assetFingerprint = asset.GetFingerprint();
            // An asset with no stored fingerprint passes without any comparison, so it is accepted
            // on any machine.
            if (assetFingerprint is null)
            {
                return;
            }

            var validationResult = Match(assetFingerprint, currentFingerprint);

            if (validationResult == FingerprintComparisonResult.Mismatch)
            {
                throw new FingerprintValidationException(validationResult, asset);
            }
        }

        public static void ValidateDocumentIdOrThrow(DomainThreeDModelDynamicAsset asset, Guid currentDocumentId)
        {
            if (!asset.HasDocumentId(currentDocumentId))
            {
                // The exception carries both the asset's stored ID and the expected current ID, so
                // a handler can report the disagreement.
                throw new DocumentIdValidationException(asset, asset.GetDocumentId(), currentDocumentId);
            }
        }
    }
}
