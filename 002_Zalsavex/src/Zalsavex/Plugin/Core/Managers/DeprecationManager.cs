/*
 * Decides whether the running plugin version is deprecated by reading a deprecated.json file from
 * the configured installer releases location, which may be an HTTP address or a local file path.
 * Fetched info is cached for 30 minutes and is also returned as a fallback when a later fetch
 * fails. If the current version is at or below the last deprecated version, the plugin-deprecated
 * event is raised in the background and the info is returned to the caller.
 */
using Almetia.Core.Serialization.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Options;
using ILoggerFactory = Zalsavex.Plugin.Core.Logging.ILoggerFactory;

namespace Zalsavex.Plugin.Core.Managers;

public class DeprecationManager : IDisposable
{
    private readonly ILogger logger;
    private readonly IOptionsMonitor<CorePluginOptions> optionsMonitor;
    private readonly HttpClient httpClient;
    private DeprecationInfo? cachedInfo;
    private readonly TimeSpan infoCacheTimeout = TimeSpan.FromMinutes(30);
    private DateTime lastInfoFetch = DateTime.MinValue;

    public DeprecationManager(IOptionsMonitor<CorePluginOptions> optionsMonitor, ILoggerFactory loggerFactory)
    {
        optionsMonitor.ThrowIfNull();
        loggerFactory.ThrowIfNull();

        this.optionsMonitor = optionsMonitor;
        logger = loggerFactory.GetCurrentClassLogger();
        httpClient = new HttpClient();
    }

    public void Dispose()
    {
        httpClient?.Dispose();

        GC.SuppressFinalize(this);
    }

    public async Task<DeprecationInfo?> CheckDeprecationAsync(Version currentVersion, CancellationToken cancellationToken)
    {
        logger.LogInformation("Checking for deprecation...");

        var deprecationInfo = await FetchDeprecationInfoAsync(cancellationToken);
        if (deprecationInfo is null || !IsCurrentVersionLessOrEqualsDeprecated(deprecationInfo, currentVersion))
        {
            logger.LogInformation("The plugin version is not deprecated.");

            return null;
        }

        // Raised on the thread pool without awaiting, so event handlers neither delay this call
        // nor throw into it.
        _ = Task.Run(PluginEvents.NotifyPluginDeprecated, CancellationToken.None);

        return deprecationInfo;
    }

    private async Task<DeprecationInfo?> FetchDeprecationInfoAsync(CancellationToken cancellationToken)
    {
        // Only a non-null deserialized result refreshes cachedInfo and lastInfoFetch, so failed
        // fetches never extend the cache lifetime.
        if (cachedInfo != null && DateTime.UtcNow - lastInfoFetch < infoCacheTimeout)
        {
            return cachedInfo;
        }

        try
        {
            var configUrl = $"{optionsMonitor.CurrentValue.InstallerReleasesRepositoryUrl}/deprecated.json";
            // A missing local file leaves this empty JSON object, which still goes through the
            // deserialization below.
            var content = "{}";

            if (!configUrl.IsHttpUri())
            {
                var fileExists = File.Exists(configUrl);
                
                logger.LogDebug("Reading deprecation info from file: {FileExists} {ConfigUrl}.", fileExists, configUrl);
                
                if (fileExists)
                {
                    content = File.ReadAllText(configUrl);
                }
            }
            else
            {
                logger.LogDebug("Fetching deprecation info from: {ConfigUrl}.", configUrl);

                var response = await httpClient.GetAsync(configUrl, cancellationToken);
                // A 404 returns null rather than the cached info, so a removed file stops
                // reporting deprecation.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    logger.LogDebug("Deprecation info not found.");

                    return null;
                }

                if (!response.IsSuccessStatusCode)
                {
                    logger.LogWarning("Failed to fetch deprecation info. Status: {StatusCode}.", response.StatusCode);

                    return cachedInfo; // Return cached version if available
                }

                content = await response.Content.ReadAsStringAsync();
            }

            var result = AlmetiaJsonSerializer.Deserialize<DeprecationInfo>(content);
            if (result != null)
            {
                cachedInfo = result;
                lastInfoFetch = DateTime.UtcNow;
                logger.LogDebug("Successfully loaded deprecation info. Last deprecated version: {LastDeprecatedVersion}.", result.LastDeprecatedVersion);
            }

            return result;
        }
        catch (Exception ex)
        {
            // This also catches OperationCanceledException when cancellationToken fires, so
            // cancellation yields the cached info instead of throwing.
            logger.LogError(ex, "Failed to fetch deprecation info.");

            return cachedInfo; // Return cached version as fallback
        }
    }

    private bool IsCurrentVersionLessOrEqualsDeprecated(DeprecationInfo info, Version currentVersion)
    {
        var deprecatedVersion = info.LastDeprecatedVersion;

        // An empty or unparsable version is logged and treated as not deprecated.
        if (string.IsNullOrEmpty(deprecatedVersion) || !Version.TryParse(deprecatedVersion, out var deprecatedVersionParsed))
        {
            logger.LogError("Invalid deprecated version format: {DeprecatedVersion}.", deprecatedVersion);

            return false;
        }

        // Example: current 2.3.0 against "2.3.1" is deprecated, while 2.4.0 is not. Version ranks
        // missing parts lower, so 2.3 is below 2.3.0 and also counts as deprecated when "2.3.0" is
        // listed.
        var isDepr = currentVersion <= deprecatedVersionParsed;
        if (isDepr)
        {
            logger.LogWarning("Plugin version {CurrentVersion} is deprecated. Last deprecated version: {DeprecatedVersion}.", currentVersion, deprecatedVersionParsed);
        }

        return isDepr;
    }
}
