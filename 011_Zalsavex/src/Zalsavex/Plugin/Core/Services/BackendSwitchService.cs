/*
 * Switches the plugin's settings file to the other backend and reacts to backend option changes at
 * runtime. Apply reads the current CorePluginOptions and flips IsZalsavex2 to pick the target. It
 * broadcasts a busy message, then loads the JSON settings file, creating a minimal one if it is
 * absent. The file is patched from an environment-specific preset plus a few extra keys and saved.
 * Separately, the constructor subscribes to the options monitor, and each change is compared with
 * the last seen snapshot to reset the gRPC client provider and announce a backend change; Dispose
 * ends that subscription.
 */
using System.IO;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Serialization;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Settings;

namespace Zalsavex.Plugin.Core.Services
{
    public sealed class BackendSwitchService : IDisposable
    {
        private readonly PluginHostSettings pluginHostSettings;
        private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
        private readonly PersistenceGrpcClientProvider persistenceGrpcClientProvider;
        private readonly ILogger<BackendSwitchService> logger;
        private readonly IDisposable? backendChangeSubscription;

        /// <summary>
        /// Last options snapshot seen, used by HandleOptionsChanged to compare each change. It
        /// starts as the value current at construction and is replaced after every notification.
        /// </summary>
        private CorePluginOptions previousOptions;

        public BackendSwitchService(
            PluginHostSettings pluginHostSettings,
            IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
            PersistenceGrpcClientProvider persistenceGrpcClientProvider,
            ILogger<BackendSwitchService> logger)
        {
            this.pluginHostSettings = pluginHostSettings.ThrowIfNull(nameof(pluginHostSettings));
            this.coreOptionsMonitor = coreOptionsMonitor.ThrowIfNull(nameof(coreOptionsMonitor));
            this.persistenceGrpcClientProvider = persistenceGrpcClientProvider.ThrowIfNull(nameof(persistenceGrpcClientProvider));
            this.logger = logger.ThrowIfNull(nameof(logger));

            previousOptions = this.coreOptionsMonitor.CurrentValue;
            // The subscription is stored so Dispose can detach the handler; until then each
            // options reload calls HandleOptionsChanged.
            backendChangeSubscription = this.coreOptionsMonitor.OnChange((options, _) => HandleOptionsChanged(options));
        }

        public void Dispose()
        {
            backendChangeSubscription?.Dispose();
            GC.SuppressFinalize(this);
        }

        public void Apply()
        {
            var settingsPath = pluginHostSettings.SettingPath;
            // A missing or whitespace path fails before any busy message is sent, so listeners
            // never see a switch start.
            if (string.IsNullOrWhiteSpace(settingsPath))
            {
                throw new InvalidOperationException("PluginHostSettings.SettingPath is not set.");
            }

            var coreOptions = coreOptionsMonitor.CurrentValue;
            // The target is the opposite of the current backend: if IsZalsavex2 is true the file
            // is rewritten with useZalsavex2 false, and vice versa.
            var useZalsavex2 = !coreOptions.IsZalsavex2;

            // Notify listeners that a backend switch is in progress.
            Messenger.Send(new BackendSwitchStateMessage(IsBusy: true));
            try
            {
                ApplySettingsFile(settingsPath, useZalsavex2, coreOptions.EnvMode);
            }
            catch
            {
                // On failure the busy flag is cleared before rethrowing, so listeners are not left
                // showing a switch in progress while the original exception still reaches the
                // caller.
                Messenger.Send(new BackendSwitchStateMessage(IsBusy: false));
                throw;
            }
        }

        private void ApplySettingsFile(string path, bool useZalsavex2, EnvMode environment)
        {
            if (!File.Exists(path))
            {
                EnsureDefaultSettingsFile(path);
            }

            // Read fresh from disk and patch the settings in place.
            var info = SettingsFiles.Load(path);
            var preset = GetPreset(useZalsavex2, environment);

            SettingsFiles.Apply(info, preset, useZalsavex2);
            // The extras patch the same loaded root after the preset is applied, so both sets of
            // edits are written together by the single Save below.
            ApplyBackendSwitchExtras(info.Root, useZalsavex2);

            SettingsFiles.Save(info);
        }

        internal static SettingsPreset GetPreset(bool useZalsavex2, EnvMode environment)
        {
            // Environments other than Dev and Staging fall to the production preset. For example,
            // useZalsavex2 true with Staging gives DesignStaging, while false with any other
            // EnvMode gives ReviewProd.
            if (useZalsavex2)
            {
                return environment switch
                {
                    EnvMode.Dev => SettingsPresets.DesignDev,
                    EnvMode.Staging => SettingsPresets.DesignStaging,
                    _ => SettingsPresets.DesignProd
                };
            }

            return environment switch
            {
                EnvMode.Dev => SettingsPresets.ReviewDev,
                EnvMode.Staging => SettingsPresets.ReviewStaging,
                _ => SettingsPresets.ReviewProd
            };
        }

        private void EnsureDefaultSettingsFile(string path)
        {
            var directory = Path.GetDirectoryName(path);
            // GetDirectoryName yields null or empty for a bare file name; then no directory is
            // created and the file is written relative to the working directory.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // An empty Core object is written so ApplyBackendSwitchExtras finds a Core section in
            // a freshly created file.
            var baseConfiguration = new JsonObject
            {
                ["Version"] = JsonValue.Create("0.1"),
                ["Core"] = new JsonObject()
            };

            File.WriteAllText(path, baseConfiguration.ToJsonString(CoreJsonSerializerOptions.Indented));
            logger.LogInformation("Created default plugin settings file at {Path}.", path);
        }

        private static void ApplyBackendSwitchExtras(JsonObject root, bool useZalsavex20)
        {
            // If Core is missing or is not an object, the backend-specific keys are left
            // untouched.
            if (root["Core"] is JsonObject core)
            {
                if (useZalsavex20)
                {
                    core["InstanceProperties"] = JsonValue.Create(false);
                    core["MaxRequestSizeInMB"] = JsonValue.Create(800);
                }
                else
                {
                    // For the other backend the keys are removed rather than set, so they end up
                    // absent; removing a key that is not there is harmless.
                    core.Remove("InstanceProperties");
                    core.Remove("MaxRequestSizeInMB");
                }
            }

            if (root["Revit"] is not JsonObject revit)
            {
                return;
            }

            // When a Revit section exists, RoomBoundaryOptions is replaced wholesale for either
            // backend, discarding any other keys it held.
            revit["RoomBoundaryOptions"] = new JsonObject
            {
                ["StoreFreeBoundaryFaces"] = JsonValue.Create(false)
            };
        }

        private void HandleOptionsChanged(CorePluginOptions options)
        {
            var backendChanged = previousOptions.Backend != options.Backend;
            // A difference in either the read or the write gRPC endpoint counts as an endpoint
            // change.
            var endpointChanged = !UriExtensions.UriEqual(previousOptions.GrpcEndpoint, options.GrpcEndpoint)
                || !UriExtensions.UriEqual(previousOptions.GrpcWriteEndpoint, options.GrpcWriteEndpoint);

            if (backendChanged || endpointChanged)
            {
                // A single reset covers both kinds of change, so a backend and endpoint change
                // arriving together reset the provider once.
                persistenceGrpcClientProvider.Reset();
            }

            if (backendChanged)
            {
                logger.LogInformation(
                    "Core backend changed from {PreviousBackend} to {CurrentBackend}. Resetting transport state and reloading Noodle web view.",
                    previousOptions.Backend,
                    options.Backend);
                // Only a backend change is broadcast; an endpoint-only change resets the provider
                // without a message.
                Messenger.Send(new BackendChangedMessage());
            }

            // The snapshot is updated on every notification, even when nothing relevant changed,
            // so the next comparison uses the latest value.
            previousOptions = options;
        }
    }
}
