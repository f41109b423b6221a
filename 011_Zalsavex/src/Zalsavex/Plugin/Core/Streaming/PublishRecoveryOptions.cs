/*
 * Describes how a stream publish pass treats conflicts, and maps a publish failure to the next
 * pass. TryRecover matches the exception against known conflict types, checked in order. It then
 * calls back into the caller either to republish with a matching options preset or to report a
 * declined overwrite. It returns true when the failure was dealt with, including when recovery
 * itself threw, and false when the caller must handle it.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Progress;

namespace Zalsavex.Plugin.Core.Streaming;

public sealed class PublishRecoveryOptions
{
    public static readonly PublishRecoveryOptions Default = new(checkFingerprints: true);

    public static readonly PublishRecoveryOptions SoftResyncPass = new(
        checkFingerprints: true,
        softResync: true);

    /// <summary>
    /// Skips fingerprint checks and forces an overwrite with no clear options; OverwritePassWith
    /// builds the same pass but carries explicit options.
    /// </summary>
    public static readonly PublishRecoveryOptions OverwritePass = new(
        checkFingerprints: false,
        forceOverwrite: true);

    public bool CheckFingerprints { get; }

    public bool SoftResync { get; }

    public bool ForceOverwrite { get; }

    public AssetClearOptions? OverwriteOptions { get; }

    public PublishRecoveryOptions(
        bool checkFingerprints = true,
        bool softResync = false,
        bool forceOverwrite = false,
        AssetClearOptions? overwriteOptions = null)
    {
        CheckFingerprints = checkFingerprints;
        SoftResync = softResync;
        ForceOverwrite = forceOverwrite;
        OverwriteOptions = overwriteOptions;
    }

    public static PublishRecoveryOptions OverwritePassWith(AssetClearOptions overwriteOptions)
        => new(
            checkFingerprints: false,
            softResync: false,
            forceOverwrite: true,
            overwriteOptions: overwriteOptions);

    public static bool TryRecover(
        Exception exception,
        PublishRecoveryOptions? currentRecovery,
        ConversionType conversionType,
        IStreamProgressReporter progressReporter,
        ILogger logger,
        Func<AssetValidationException, PublishRecoveryOptions?> tryConfirmOverwrite,
        Action<PublishRecoveryOptions> republish,
        Action onDeclined)
    {
        try
        {
            switch (exception)
            {
                // Only a pass that is not already soft-resyncing matches: a null currentRecovery
                // gives null != true, so a first failure matches, while a failure during
                // SoftResyncPass does not match this case.
                case ChangesetResponseErrorException changesetException when currentRecovery?.SoftResync != true:
                    logger.LogInformation(
                        changesetException,
                        "Changeset conflict for model {ModelId} (maxKnownVersion {MaxKnownVersion}). " +
                        "Soft-resyncing against refreshed flat scene state.",
                        changesetException.ModelAssetId,
                        changesetException.MaxKnownVersionSent);
                    progressReporter.ReportStartingStreaming(conversionType);
                    republish(SoftResyncPass);
                    return true;

                case FingerprintValidationException:
                    logger.LogInformation("Fingerprint mismatch detected. Silently triggering stream overwrite.");
                    republish(OverwritePass);
                    return true;

                // tryConfirmOverwrite returns the options for the next pass, or null to decline;
                // either way the failure counts as handled.
                case AssetValidationException validationException:
                    var recovery = tryConfirmOverwrite(validationException);
                    if (recovery != null)
                    {
                        logger.LogInformation("Stream conflict confirmed.");
                        republish(recovery);
                        return true;
                    }

                    logger.LogInformation("Stream conflict declined.");
                    onDeclined();
                    return true;
            }
        }
        catch (Exception recoveryException)
        {
            // Errors thrown by the callbacks, such as republish or onDeclined, are logged and
            // still reported as handled, so they do not reach the caller.
            logger.LogError(recoveryException, "Failed to process stream conflict.");
            return true;
        }

        // Reached only when no case matched, so the caller keeps responsibility for the original
        // exception.
        return false;
    }
}
