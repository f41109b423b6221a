using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Progress;

namespace Zalsavex.Plugin.Core.Streaming;

/// <summary>
/// Describes how a failed publish should be retried.
/// Pair with <see cref="TryRecover"/> to handle stream conflicts and fingerprint mismatches.
/// </summary>
public sealed class PublishRecoveryOptions
{
    /// <summary>
    /// Triggers validation of the fingerprint and prompts user for rejection if fingerprint mismatched.
    /// If validation passes, another attempt to publish will be sent.
    /// </summary>
    public bool CheckFingerprints { get; }

    /// <summary>
    /// Signals that the retry should use soft-resync semantics: the change manifest
    /// advertises a max known version so the API declines version-mismatched files itself
    /// and the stream picks up missed reconcile artifacts on-demand. No-op when
    /// <see cref="ForceOverwrite"/> is set.
    /// Pair <see cref="SoftResyncPass"/> with a retry whenever the previous publish failed
    /// with <see cref="ChangesetResponseErrorException"/>.
    /// </summary>
    public bool SoftResync { get; }

    /// <summary>
    /// If true, new files are clobbered regardless of version. Can be used after user confirmation.
    /// </summary>
    public bool ForceOverwrite { get; }

    /// <summary>
    /// If non-null, the specified options will be used during a complete wipe operation and the new stream begins.
    /// </summary>
    public AssetClearOptions? OverwriteOptions { get; }

    /// <summary>
    /// Defaults match Default: fingerprint check on, no soft resync, no overwrite.
    /// </summary>
    public PublishRecoveryOptions(bool checkFingerprints = true, bool softResync = false, bool forceOverwrite = false, AssetClearOptions? overwriteOptions = null)
    {
        CheckFingerprints = checkFingerprints;
        SoftResync = softResync;
        ForceOverwrite = forceOverwrite;
        OverwriteOptions = overwriteOptions;
    }

    /// <summary>
    /// Creates a recovery that skips fingerprint validation, force overwrites and associates with the provided clear options.
    /// </summary>
    public static PublishRecoveryOptions OverwritePassWith(AssetClearOptions overwriteOptions) =>
        new PublishRecoveryOptions(false, false, true, overwriteOptions);

    /// <summary>
    /// Attempts to recover from a known stream exception type.
    /// <list type="bullet">
    /// <item>
    /// <term><see cref="ChangesetResponseErrorException"/> (and <see cref="PublishRecoveryOptions.SoftResync"/> is false)</term>
    /// <description>Indicates a changeset conflict - the stream is immediately retried with <see cref="PublishRecoveryOptions.SoftResyncPass"/>.</description>
    /// </item>
    /// <item>
    /// <term><see cref="FingerprintValidationException"/></term>
    /// <description>Indicates a fingerprint mismatch, stream is immediately retried with recovery options <see cref="PublishRecoveryOptions.OverwritePass"/>.</description>
    /// </item>
    /// <item>
    /// <term><see cref="AssetValidationException"/></term>
    /// <description>Indicates invalid/missing target model or validation failed, plugin should prompt user to re-evaluate request.</description>
    /// </item>
    ///</list>
    /// </summary>
    /// <param name="exception">Exception published by engine.</param>
    /// <returns>
    /// True if the exception is recognized and a recovery path was triggered (e.g. a confirmation popup).
    /// False if the exception type isn't one this helper knows how to handle, and the caller should fall through to its generic exception reporting.
    /// </returns>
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
                // A conflict while already soft-resyncing falls through to return false, which
                // prevents an endless soft-resync loop.
                case ChangesetResponseErrorException soft when currentRecovery?.SoftResync != true:
                    logger.LogInformation(soft,
                        "Changeset conflict for model {ModelId} (maxKnownVersion {MaxKnownVersion}). Soft-resyncing against refreshed flat scene state.",
                        soft.ModelAssetId, soft.MaxKnownVersionSent);
                    // Progress is reset to starting before republishing so the UI reflects the
                    // retry.
                    progressReporter.ReportStartingStreaming(conversionType);
                    republish(PublishRecoveryOptions.SoftResyncPass);
                    return true;

                case FingerprintValidationException:
                    logger.LogInformation("Fingerprint mismatch detected. Silently triggering stream overwrite.");
                    // No need to show a dialog to the user, we can automatically handle this
                    // by retrying the stream with the overwrite settings.
                    republish(PublishRecoveryOptions.OverwritePass);
                    return true;

                case AssetValidationException refreshCandidate:
                {
                    // A null result means the user declined; any options returned are used as
                    // given for the retry.
                    var overwriteOptions = tryConfirmOverwrite(refreshCandidate);
                    if (overwriteOptions != null)
                    {
                        logger.LogInformation("Stream conflict confirmed.");
                        // User confirmed, complete re-sync
                        republish(overwriteOptions);
                    }
                    else
                    {
                        logger.LogInformation("Stream conflict declined.");
                        // User declined, update the UI to stop the streaming
                        onDeclined();
                    }

                    return true;
                }
            }
            // Unrecognised exceptions go back to the caller for generic reporting.
            return false;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to process stream conflict.");
            // Returns true even when recovery fails, since the exception was recognised; the
            // failure is only logged, so the caller does not report it again.
            return true;
        }
    }

    /// <summary>
    /// Default recovery as no overwrites enabled and fingerprint validation true.
    /// </summary>
    public static readonly PublishRecoveryOptions Default = new(true, false, false);

    /// <summary>
    /// Performs a fingerprint check but uses a soft resync to allow incomplete stream retry.
    /// </summary>
    public static readonly PublishRecoveryOptions SoftResyncPass = new(true, true, false);

    /// <summary>
    /// Prompts a full clean, skips fingerprint validation and enables overwrite.
    /// </summary>
    public static readonly PublishRecoveryOptions OverwritePass = new(false, false, true);
}
