/*
 * Checks whether a snapshot target asset can be used. A null asset, or one whose external
 * properties lack a common top-level asset, fails. Otherwise document ID and fingerprint checks
 * run as the options select. The options object is written as well as read, because its modified
 * timestamp is taken from the asset before any check. A FingerprintValidationException is logged
 * as a warning and reduced to a document ID check alone, while any other exception is logged and
 * rethrown.
 */
using Zalsavex.Plugin.Core.Exceptions;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Utilities;
using System;
using System.Threading;

namespace Zalsavex.Plugin.Core.Snapshot;

public static class AssetValidator
{
    public static bool Validate(
        DomainThreeDModelDynamicAsset? targetAsset,
        Guid? documentId,
        bool validateDocumentId,
        FingerprintValidationOptions fingerprintValidationOptions,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Validate that the target asset exists and has proper publish data
        if (targetAsset is null)
        {
            return false;
        }

        // This is set before the external-properties check, so the caller gets the timestamp even
        // when validation fails for missing publish data; an asset never modified falls back to
        // its creation time.
        fingerprintValidationOptions.ModifiedTimestamp = targetAsset.ModifiedTimestamp ?? targetAsset.CreatedTimestamp;

        if (targetAsset.ExternalProperties?.CommonTopLevelAsset == null)
        {
            return false;
        }

        // Fingerprint and Document ID validation
        logger.LogInformation("Validating target asset, DocumentId={DocumentId}", documentId);
        try
        {
            if (fingerprintValidationOptions.CheckFingerprints)
            {
                if (validateDocumentId)
                {
                    // A null document ID is checked as Guid.Empty, here and in the other document
                    // ID checks below.
                    FingerprintHelper.ValidateDocumentIdOrThrow(targetAsset, documentId ?? Guid.Empty);
                }
                FingerprintHelper.ValidateFingerprintsOrThrow(targetAsset, fingerprintValidationOptions.CurrentFingerprint);
            }
            else if (validateDocumentId)
            {
                return targetAsset.HasDocumentId(documentId ?? Guid.Empty);
            }
            return true;
        }
        catch (FingerprintValidationException ex)
        {
            logger.LogWarning(ex, "Fingerprint mismatch detected during snapshot reconstruction. Continuing without validation.");
            // A fingerprint mismatch is tolerated: the result depends only on the document ID when
            // that check was asked for, and is true otherwise.
            return validateDocumentId
                ? targetAsset.HasDocumentId(documentId ?? Guid.Empty)
                : true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to validate target asset.");
            throw;
        }
    }
}
