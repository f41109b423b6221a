/*
 * Decides whether a 3D model asset taken from a rebuilt scene can be used, checking its common
 * top-level asset, its document ID and, when enabled, its fingerprints. A null asset or one
 * without a common top-level asset gives false. Fingerprint helpers throw on mismatch, and that
 * exception is downgraded to a warning plus a plain document ID check. Any other exception is
 * logged and rethrown. The call also writes the asset's timestamp into the options object it is
 * given.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Utilities;
using System;
using System.Threading;

namespace Zalsavex.Plugin.Core.Snapshot
{
    public static class AssetValidator
    {
        /// <summary>
        /// Validates the target asset against the document ID and current fingerprints.
        /// </summary>
        public static bool Validate(DomainThreeDModelDynamicAsset targetAsset,
                                    Guid? documentId,
                                    bool validateDocumentId,
                                    FingerprintValidationOptions fingerprintValidationOptions,
                                    ILogger logger,
                                    CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (targetAsset == null)
                return false;

            // The options are changed before the top-level check, so the caller sees the modified
            // timestamp (or the created timestamp when there is none) even when validation then
            // returns false.
            fingerprintValidationOptions.ModifiedTimestamp = targetAsset.ModifiedTimestamp ?? targetAsset.CreatedTimestamp;

            if (targetAsset.ExternalProperties?.CommonTopLevelAsset == null)
                return false;

            logger.LogInformation("Validating target asset, DocumentId={DocumentId}", documentId);

            try
            {
                if (fingerprintValidationOptions.CheckFingerprints)
                {
                    // Validate the document ID is the same as the document ID in the streaming state
                    // to ensure the asset belongs to this document
                    if (validateDocumentId)
                        FingerprintHelper.ValidateDocumentIdOrThrow(targetAsset, documentId ?? Guid.Empty);

                    // Validate fingerprints to ensure the asset hasn't been modified unexpectedly
                    FingerprintHelper.ValidateFingerprintsOrThrow(targetAsset, fingerprintValidationOptions.CurrentFingerprint);
                }
                else if (validateDocumentId)
                {
                    // With fingerprint checks off, the document ID test returns a bool instead of
                    // throwing. A null documentId is compared as Guid.Empty.
                    return targetAsset.HasDocumentId(documentId ?? Guid.Empty);
                }

                return true;
            }
            catch (FingerprintValidationException fingerprintEx)
            {
                logger.LogWarning(fingerprintEx,
                    "Fingerprint mismatch detected during snapshot reconstruction. Continuing without validation.");

                // A fingerprint mismatch never fails validation by itself. The result falls back
                // to the document ID comparison, or to true when that check is off.
                return validateDocumentId ? targetAsset.HasDocumentId(documentId ?? Guid.Empty) : true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to validate target asset.");
                throw;
            }
        }
    }
}
