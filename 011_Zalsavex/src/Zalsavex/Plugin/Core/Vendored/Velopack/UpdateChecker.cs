/*
 * Decides whether a release feed offers a full release newer than the running version, and can
 * first launch the apps-manager cleanup. CheckForUpdatesAsync drives the steps: optional cleanup,
 * reading the feed JSON over HTTP or from a local source, deserializing it, then scanning the
 * assets for the highest full version and comparing it to currentVersion. Cleanup failures, parse
 * failures and a missing HTTP feed are logged and produce a null result. Other HTTP errors
 * propagate to the caller. Each instance owns an HttpClient that Dispose releases.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Extensions;
// ReSharper disable PartialTypeWithSinglePart

namespace Zalsavex.Plugin.Core.Vendored.Velopack;

/// <summary>
/// Checks for Velopack updates from a release feed/storage.
/// </summary>
public sealed partial class UpdateChecker : IDisposable
{
    /// <summary>
    /// IsFullAsset compares asset types against these names case-insensitively. Only Full assets
    /// can yield an update.
    /// </summary>
    private const string FullAssetType = "Full";
    private const string DeltaAssetType = "Delta";
    private const string ReleaseFeedFileName = "releases.win.json";
    private readonly string releaseFeedUrl;
    private readonly Version currentVersion;
    private readonly string currentVersionAppsPath;
    private readonly ILogger logger;
    private readonly HttpClient httpClient;

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateChecker"/> class.
    /// </summary>
    /// <param name="releaseFeedUrl">The release feed url.</param>
    /// <param name="currentVersion">The current version.</param>
    /// <param name="currentVersionAppsPath">The current version apps path.</param>
    /// <param name="logger">The logger.</param>
    /// <exception cref="System.ArgumentNullException">
    /// releaseFeedUrl
    /// or
    /// currentVersion
    /// or
    /// logger.
    /// </exception>
    public UpdateChecker(
        string releaseFeedUrl,
        Version currentVersion,
        string currentVersionAppsPath,
        ILogger logger)
    {
        // Trailing slashes are trimmed so that appending "/releases.win.json" yields exactly one
        // separator, e.g. "base/" becomes "base/releases.win.json".
        this.releaseFeedUrl = releaseFeedUrl.ThrowIfNullOrWhiteSpace().TrimEnd('/');
        this.currentVersion = currentVersion.ThrowIfNull();
        // A null path is stored as empty. Cleanup then logs an error and skips the launch instead
        // of failing here.
        this.currentVersionAppsPath = currentVersionAppsPath ?? string.Empty;
        this.logger = logger.ThrowIfNull();
        httpClient = new HttpClient();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        httpClient.Dispose();
    }

    /// <summary>
    /// Checks for newer full releases.
    /// </summary>
    /// <param name="skipCleanup">if set to <c>true</c> [skip cleanup].</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>
    /// A Task&lt;Version&gt; that represents the asynchronous operation. The result is the newer
    /// remote version, or <c>null</c> when no update is available.
    /// </returns>
    public async Task<Version?> CheckForUpdatesAsync(bool skipCleanup = false, CancellationToken cancellationToken = default)
    {
        logger.LogDebug("Check for updates.");

        if (!skipCleanup)
        {
            try
            {
                // The launched process is not waited on, so cleanup runs alongside the feed check.
                // Only exceptions thrown while starting it reach the catch below.
                new Utilities.AppsManagerLauncher(logger).Cleanup(currentVersionAppsPath);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to cleanup abandoned or unused apps data.");
            }
        }

        // A 404 feed gives null here and ends the check with no update. Other HTTP failures throw
        // from this await.
        var json = await TryReadFeedJsonAsync(cancellationToken).ConfigureAwait(false);
        if (json is null)
            return default;
        VelopackAssetFeed feed;
        try
        {
            feed = ReleaseFeedJson.Deserialize(json);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to parse release feed from {ReleaseFeedUrl}.", releaseFeedUrl);
            return default;
        }

        var remoteVersion = FindNewerFullVersion(feed);
        if (remoteVersion is null)
        {
            logger.LogInformation("No updates, remote version is not newer than current version {CurrentVersion}.", currentVersion);
            return default;
        }

        logger.LogInformation("Found newer remote release available ({CurrentVersion} -> {NewerVersion}).", currentVersion, remoteVersion);
        return remoteVersion;
    }

    private async Task<string?> TryReadFeedJsonAsync(CancellationToken cancellationToken)
    {
        // HTTP(S) feeds are downloaded; any other feed location is handed to TryReadLocalFeedJson.
        return releaseFeedUrl.IsHttpUri()
            ? await TryReadHttpFeedJsonAsync(cancellationToken).ConfigureAwait(false)
            : TryReadLocalFeedJson();
    }

    private async Task<string?> TryReadHttpFeedJsonAsync(CancellationToken cancellationToken)
    {
        var feedUrl = releaseFeedUrl + "/releases.win.json";
        logger.LogDebug("Downloading release feed from {FeedUrl}.", feedUrl);
        using var response = await httpClient.GetAsync(feedUrl, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            logger.LogInformation("Release feed not found at {FeedUrl}.", feedUrl);
            return null;
        }

        // Any non-success status other than 404 throws here.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Example: with current 1.2.0 and assets Full 1.3.0, Delta 1.4.0 and Full 1.2.5, the delta is
    /// ignored, the maximum full version is 1.3.0, and 1.3.0 is returned. If the maximum equals the
    /// current version, the result is null. System.Version treats unset components as lower, so 1.3
    /// counts as older than 1.3.0.
    /// </summary>
    private Version? FindNewerFullVersion(VelopackAssetFeed feed)
    {
        Version? latestVersion = null;
        // A feed with null Assets is treated as empty and ends in the "no full releases" log.
        foreach (var releaseAsset in feed.Assets ?? [])
        {
            if (!IsFullAsset(releaseAsset))
                continue;
            if (!TryParseAssetVersion(releaseAsset, out var parsedVersion))
                continue;
            if (parsedVersion is null)
                continue;
            if (latestVersion is null || parsedVersion > latestVersion)
                latestVersion = parsedVersion;
        }

        if (latestVersion is null)
        {
            logger.LogInformation("No remote full releases found.");
            return default;
        }

        return latestVersion > currentVersion ? latestVersion : default;
    }

    private bool IsFullAsset(VelopackAsset asset)
    {
        if (string.Equals(asset.Type, FullAssetType, StringComparison.OrdinalIgnoreCase))
            return true;
        // Unknown types, including a null Type, fall through to the warning and are skipped.
        if (string.Equals(asset.Type, DeltaAssetType, StringComparison.OrdinalIgnoreCase))
            return false;

        logger.LogWarning(
            "Skipping release asset with unknown type {AssetType} (file {FileName}).",
            asset.Type,
            asset.FileName);
        return false;
    }

    private bool TryParseAssetVersion(VelopackAsset asset, out Version? version)
    {
        // Example: "1.2.3" parses. "1.2.3-beta", null or blank text fails, and the asset is
        // skipped.
        if (!string.IsNullOrWhiteSpace(asset.Version) && Version.TryParse(asset.Version, out version))
            return true;

        logger.LogWarning(
            "Skipping release asset with unparseable version {AssetVersion} (file {FileName}). System.Version does not accept SemVer pre-release or build labels.",
            asset.Version,
            asset.FileName);
        version = null;
        return false;
    }
}
