/*
 * Holds the plugin's server endpoints and tuning limits as settable properties with defaults, and
 * derives full URLs, a byte limit, a backend flag and an environment mode from them. Properties
 * marked JsonIgnore are computed from other properties and are left out of JSON serialization. The
 * explicit IDefaultSettingsProvider implementation exposes a subset of these settings as a
 * string-keyed dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Zalsavex.Plugin.Core.Extensions;

namespace Zalsavex.Plugin.Core.Options
{
    public class CorePluginOptions : IDefaultSettingsProvider
    {
        public string GrpcEndpoint { get; set; }
        public string GrpcWriteEndpoint { get; set; }

        public string ApiEndpoint { get; set; } = "https://api.platform.example";
        public string HiveEndpoint { get; set; } = "https://app.platform.example";
        public string InstallerReleasesRepositoryUrl { get; set; } =
            "https://releases.platform.example/Hive/Installer/prod";

        public string DesktopLoginPath { get; set; } = "/desktop-login?v=2";
        public string DataServiceHubPath { get; set; } = "/v1/hub";

        public int MaxChangesCountInSet { get; set; } = -1;
        public double MeshQuality { get; set; } = -1;
        public int RequestTimeout { get; set; } = 500;

        public uint PublishRepresentationsRetryAttempts { get; set; } = 10;
        public int MaxConcurrentRepresentationUploads { get; set; } = -1;
        public int MaxRequestSizeInMB { get; set; } = 100;
        public long LargeMeshThresholdBytes { get; set; } = 8000000;
        /// <summary>
        /// 4 * 1024 * 1024 gives 4,194,304 bytes, which is binary units, unlike the decimal
        /// megabytes used by MaxRequestSizeInBytes.
        /// </summary>
        public int StreamBatchSizeThresholdBytes2 { get; set; } = 4 * 1024 * 1024;

        public bool EnableTelemetry { get; set; } = true;

        public bool UseGltf { get; set; }

        /// <summary>
        /// Uses decimal megabytes, so the default of 100 gives 100,000,000 bytes rather than
        /// 104,857,600. The int product exceeds int.MaxValue once MaxRequestSizeInMB passes 2147.
        /// </summary>
        [JsonIgnore] public int MaxRequestSizeInBytes => MaxRequestSizeInMB * 1000000;

        public bool ExportModelCurvesAsCurve2 { get; set; } = true;

        public bool AllowNoneProjectDisconnectDocument { get; set; } = false;
        public bool InstanceProperties { get; set; } = false;

        public ZalsavexBackendVersion Backend { get; set; }
        [JsonIgnore]
        public bool IsZalsavex2 => Backend == ZalsavexBackendVersion.Zalsavex2;

        public string NotificationEndpoint { get; set; } = string.Empty;

        [JsonIgnore]
        public string DataServiceHub => ApiEndpoint + DataServiceHubPath;

        [JsonIgnore]
        public string DesktopLoginUrl => HiveEndpoint + DesktopLoginPath;

        [JsonIgnore]
        public EnvMode EnvMode
        {
            get
            {
                // Matching is a case-insensitive substring test on the enum names. Dev is checked
                // first, so an endpoint containing both "dev" and "staging" resolves to Dev. An
                // endpoint containing neither, such as the default, resolves to Prod.
                if (HiveEndpoint.Contains(EnvMode.Dev.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return EnvMode.Dev;
                }

                return HiveEndpoint.Contains(EnvMode.Staging.ToString(), StringComparison.OrdinalIgnoreCase)
                    ? EnvMode.Staging
                    : EnvMode.Prod;
            }
        }

        /// <summary>
        /// Returns eleven settings, keyed by their property names. The gRPC endpoints, size
        /// thresholds, telemetry and the remaining flags are not included.
        /// </summary>
        object IDefaultSettingsProvider.GetSettingsNode()
        {
            return new Dictionary<string, object>
            {
                ["ApiEndpoint"] = ApiEndpoint,
                ["HiveEndpoint"] = HiveEndpoint,
                ["InstallerReleasesRepositoryUrl"] = InstallerReleasesRepositoryUrl,
                ["DesktopLoginPath"] = DesktopLoginPath,
                ["DataServiceHubPath"] = DataServiceHubPath,
                ["MaxChangesCountInSet"] = MaxChangesCountInSet,
                ["MeshQuality"] = MeshQuality,
                ["RequestTimeout"] = RequestTimeout,
                ["UseGltf"] = UseGltf,
                ["PublishRepresentationsRetryAttempts"] = PublishRepresentationsRetryAttempts,
                ["MaxConcurrentRepresentationUploads"] = MaxConcurrentRepresentationUploads
            };
        }
    }
}
