using System.Text.Json.Serialization;
using Zalsavex.Plugin.Core.Extensions;

namespace Zalsavex.Plugin.Core.Options
{
  /// <summary>
  ///   This class encapsulates all of Hive->plugin configuration and connection settings.
  ///   If other settings are needed, ensure that the configuration is parsed and set so that this class is the correct
  ///   accessor.
  /// </summary>
  public class CorePluginOptions
  {
    /// <summary>
    ///   Backend end-point.
    /// </summary>
    public string ApiEndpoint { get; set; } = "https://api.platform.example";

    /// <summary>
    ///   This is the base url for Hive. Used to link the desktop login process.
    /// </summary>
    public string HiveEndpoint { get; set; } = "https://app.platform.example";

    /// <summary>
    /// Serialized like the other endpoint settings. It has no computed counterpart here.
    /// </summary>
    public string InstallerReleasesRepositoryUrl { get; set; } =
      "https://releases.platform.example/Hive/Installer/prod";

    /// <summary>
    ///   This is the login path that will redirect to the login screen and return the login token.
    ///   This will open in a browser.
    /// </summary>
    public string DesktopLoginPath { get; set; } = "/desktop-login?v=2";

    /// <summary>
    ///   The data service hub gets the hub endpoint from the APIEndpoint.
    ///   With the proper APIEndpoint, the plugin can talk to the expected Hive environment.
    /// </summary>
    public string DataServiceHubPath { get; set; } = "/v1/hub";

    /// <summary>
    /// Computed URLs are JsonIgnore so they are never written to or read from settings. They follow
    /// the two stored parts. Neither side's slashes are normalized, so the base must not end with
    /// '/'.
    /// </summary>
    [JsonIgnore]
    public string DataServiceHub => ApiEndpoint + DataServiceHubPath;

    [JsonIgnore]
    public string DesktopLoginUrl => HiveEndpoint + DesktopLoginPath;

    /// <summary>
    ///   Use this property to differentiate between the different evolution of the plugin.
    /// </summary>
    public bool UseGltf { get; set; }

    /// <summary>
    ///   Filters out the Platform mode enumeration based on an endpoint configuration attribute.
    /// </summary>
    [JsonIgnore]
    public EnvMode EnvMode
    {
      // Substring match on the Hive endpoint, case-insensitive. Dev is checked first, so a host
      // containing both "dev" and "staging" resolves to Dev. Anything else is Prod.
      get
      {
        if (HiveEndpoint.Contains(EnvMode.Dev.ToString(), System.StringComparison.OrdinalIgnoreCase))
        {
          return EnvMode.Dev;
        }

        if (HiveEndpoint.Contains(EnvMode.Staging.ToString(), System.StringComparison.OrdinalIgnoreCase))
        {
          return EnvMode.Staging;
        }

        return EnvMode.Prod;
      }
    }

    /// <summary>
    /// -1 is the default, and its handling is left to the consumers.
    /// </summary>
    public int MaxChangesCountInSet { get; set; } = -1;

    /// <summary>
    /// -1 is the default here as well.
    /// </summary>
    public double MeshQuality { get; set; } = -1;

    /// <summary>
    ///   The web request timeout for HTTP requests.
    ///   The default value is 300 secs (5 mins).
    /// </summary>
    public int RequestTimeout { get; set; } = 300;

    /// <summary>
    ///   The maximum number of times the plugin will re-attempt to publish a connector representation upload to Hive in case
    ///   of a failed attempt.
    ///   The default value is 10.
    ///   Set this value to 0 if you don't want to perform any retries.
    /// </summary>
    public uint PublishRepresentationsRetryAttempts { get; set; } = 10;

    /// <summary>
    ///   The maximum number of concurrent representation requests to Hive.
    ///   The default value is -1 which indicates that the number of concurrent requests should adjust to the available
    ///   resources. Set this value if you would like to limit the concurrency of the conversion process to a static value.
    /// </summary>
    public int MaxConcurrentRepresentationUploads { get; set; } = -1;
  }
}
