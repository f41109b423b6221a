using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Core.Vendored.Velopack;

public sealed partial class UpdateChecker
{
    /// <summary>
    /// Reads the release feed from a release folder on disk; null when the folder has none.
    /// </summary>
    private string? TryReadLocalFeedJson()
    {
        var feedPath = Path.Combine(releaseFeedUrl, ReleaseFeedFileName);
        if (!File.Exists(feedPath))
        {
            logger.LogInformation("Release feed not found at {FeedPath}.", feedPath);
            return null;
        }

        logger.LogDebug("Reading release feed from {FeedPath}.", feedPath);
        return File.ReadAllText(feedPath);
    }
}
