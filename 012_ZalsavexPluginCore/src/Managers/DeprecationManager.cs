/*
 * Decides whether a plugin version is deprecated by loading a JSON document from the configured
 * installer releases location and comparing the version against the last deprecated version it
 * lists. The location can be an HTTP address or a local file path. CheckDeprecationAsync drives
 * the flow. FetchDeprecationInfoAsync supplies the parsed document, reusing a cached copy for
 * thirty minutes and falling back to it on most failures. IsCurrentVersionLessOrEqualsDeprecated
 * then does the comparison. Dispose releases the HttpClient the instance creates for itself.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Options;

namespace Zalsavex.Plugin.Core.Managers;

/// <summary>
/// Checks whether a plugin version has been marked as deprecated by consulting
/// the <c>deprecated.json</c> document in the installer releases repository.
/// </summary>
public class DeprecationManager : IDisposable
{
    // Modular components
    private readonly ILogger logger;
    private readonly IOptionsMonitor<CorePluginOptions> optionsMonitor;
    private readonly HttpClient httpClient;

    // Cached data
    private DeprecationInfo? cachedInfo;
    /// <summary>
    /// The cache is reused only while younger than this. lastInfoFetch moves only when parsing
    /// yields a non-null document, so failed fetches never extend the cache's life.
    /// </summary>
    private readonly TimeSpan infoCacheTimeout = TimeSpan.FromMinutes(30);
    private DateTime lastInfoFetch = DateTime.MinValue;

    /// <summary>
    /// Constructor
    /// </summary>
    public DeprecationManager(
        IOptionsMonitor<CorePluginOptions> optionsMonitor,
        ILogger<DeprecationManager> logger)
    {
        // Validation
        optionsMonitor.ThrowIfNull();
        logger.ThrowIfNull();

        this.optionsMonitor = optionsMonitor;
        this.logger = logger;
        httpClient = new HttpClient();
    }

    public void Dispose()
    {
        httpClient?.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Checks asynchronously whether <paramref name="currentVersion"/> appears in the deprecated list.
    /// </summary>
    public async Task<DeprecationInfo?> CheckDeprecationAsync(
        Version currentVersion,
        CancellationToken cancellationToken)
    {
        logger.LogInformation("Checking for deprecation...");

        var info = await FetchDeprecationInfoAsync(cancellationToken);
        // A null document and a version newer than the deprecated one both return null. Otherwise
        // the caller gets the whole document.
        if (info == null || !IsCurrentVersionLessOrEqualsDeprecated(info, currentVersion))
        {
            logger.LogInformation("The plugin version is not deprecated.");
            return null;
        }

        return info;
    }

    #region Helper Methods

    /// <summary>
    /// Returns the cached document when it is fresh, otherwise re-reads the source. A 404 reads as
    /// "nothing deprecated" and returns null even when a stale cache exists. Other HTTP failures
    /// and any exception return the previous cache, which may itself be null.
    /// </summary>
    private async Task<DeprecationInfo?> FetchDeprecationInfoAsync(
        CancellationToken cancellationToken)
    {
        // Check cache first
        if (cachedInfo != null && DateTime.UtcNow - lastInfoFetch < infoCacheTimeout)
        {
            return cachedInfo;
        }

        try
        {
            // Any value that is not an HTTP URI falls to the file branch, so a plain directory
            // path also works as the repository location.
            string configUrl = $"{optionsMonitor.CurrentValue.InstallerReleasesRepositoryUrl}/deprecated.json";
            // This default applies when a local file is missing. It deserializes to a non-null
            // empty object, which is cached like a real document.
            string content = "{}";

            // Fetch configuration file content
            if (!configUrl.IsHttpUri())
            {
                bool fileExists = File.Exists(configUrl);
                logger.LogDebug("Reading deprecation info from file: {FileExists} {ConfigUrl}.", fileExists, configUrl);
                if (fileExists)
                {
                    content = File.ReadAllText(configUrl);
                }
            }
            else
            {
                logger.LogDebug("Fetching deprecation info from: {ConfigUrl}.", configUrl);
                HttpResponseMessage httpResponse = await httpClient.GetAsync(configUrl, cancellationToken);

                // File does not exist - no deprecated versions
                if (httpResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    logger.LogDebug("Deprecation info not found.");
                    return null;
                }

                // Unexpected status code
                if (!httpResponse.IsSuccessStatusCode)
                {
                    logger.LogWarning(
                        "Failed to fetch deprecation info. Status: {StatusCode}.",
                        httpResponse.StatusCode);
                    // The timestamp is left untouched here, so the next call retries the request.
                    return cachedInfo; // Return stale cache if available
                }

                content = await httpResponse.Content.ReadAsStringAsync();
            }

            var info = System.Text.Json.JsonSerializer.Deserialize<DeprecationInfo>(
                content,
                DeprecationJsonOptions);

            // A JSON literal null deserializes to null and leaves the existing cache as it was.
            if (info != null)
            {
                cachedInfo = info;
                lastInfoFetch = DateTime.UtcNow;
                logger.LogDebug(
                    "Successfully loaded deprecation info. Last deprecated version: {LastDeprecatedVersion}.",
                    info.LastDeprecatedVersion);
            }

            return info;
        }
        catch (Exception ex)
        {
            // This also catches malformed JSON and cancellation, so callers never see these as
            // exceptions.
            logger.LogError(ex, "Failed to fetch deprecation info.");
            return cachedInfo;
        }
    }

    /// <summary>
    /// Compares using Version ordering, where components left unspecified count as -1. For example,
    /// 1.1.5 against "1.2" is deprecated. 1.2.0 against "1.2" is not, because build 0 is greater
    /// than -1.
    /// </summary>
    private bool IsCurrentVersionLessOrEqualsDeprecated(
        DeprecationInfo info,
        Version currentVersion)
    {
        string? deprecatedVersionStr = info.LastDeprecatedVersion;

        // A missing or unparseable version is logged and treated as not deprecated.
        if (string.IsNullOrEmpty(deprecatedVersionStr) ||
            !Version.TryParse(deprecatedVersionStr, out var deprecatedVersion))
        {
            logger.LogError(
                "Invalid deprecated version format: {DeprecatedVersion}.",
                deprecatedVersionStr);
            return false;
        }

        bool isDeprecated = currentVersion <= deprecatedVersion;

        if (isDeprecated)
        {
            logger.LogWarning(
                "Plugin version {CurrentVersion} is deprecated. Last deprecated version: {DeprecatedVersion}.",
                currentVersion,
                deprecatedVersion);
        }

        return isDeprecated;
    }

    #endregion

    #region Static Members

    /// <summary>
    /// Lets the document use any property casing, // comments and trailing commas.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions DeprecationJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    #endregion
}
