/*
 * Keeps the shared settings file in line with the selected core backend and reacts when the core
 * plugin options change. Apply is called on demand: it reads the current options, creates a
 * minimal file if none exists, overlays the matching preset and a few extra keys, then saves.
 * Separately, an options-change subscription made in the constructor compares each new options
 * value with the previous one. It resets the gRPC client provider when the backend or either
 * endpoint differs, and broadcasts a backend-changed message only when the backend itself differs.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Settings;

namespace Zalsavex.Plugin.Core.Services;

/// <summary>
/// Applies the current backend's <see cref="SettingsPreset"/> to the shared settings.json and
/// resets transport state when the core backend changes.
/// </summary>
public sealed class BackendSwitchService : IDisposable
{
    private readonly PluginHostSettings _pluginHostSettings;
    private readonly IOptionsMonitor<CorePluginOptions> _coreOptionsMonitor;
    private readonly Transport.PersistenceGrpcClientProvider _persistenceGrpcClientProvider;
    private readonly ILogger<BackendSwitchService> _logger;
    private readonly IDisposable? _backendChangeSubscription;
    /// <summary>
    /// Baseline for change detection, seeded from CurrentValue at construction and replaced after
    /// every change notification.
    /// </summary>
    private CorePluginOptions _previousOptions;

    public BackendSwitchService(
        PluginHostSettings pluginHostSettings,
        IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
        Transport.PersistenceGrpcClientProvider persistenceGrpcClientProvider,
        ILogger<BackendSwitchService> logger)
    {
        _pluginHostSettings =
            pluginHostSettings.ThrowIfNull(nameof(pluginHostSettings));
        _coreOptionsMonitor =
            coreOptionsMonitor.ThrowIfNull(nameof(coreOptionsMonitor));
        _persistenceGrpcClientProvider =
            persistenceGrpcClientProvider.ThrowIfNull(nameof(persistenceGrpcClientProvider));
        _logger = logger.ThrowIfNull(nameof(logger));

        _previousOptions = _coreOptionsMonitor.CurrentValue;
        _backendChangeSubscription = _coreOptionsMonitor.OnChange(
            (options, _) => HandleOptionsChanged(options));
    }

    public void Dispose()
    {
        // Ends the options subscription so later option changes no longer reach
        // HandleOptionsChanged.
        _backendChangeSubscription?.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Synchronously applies the current backend's settings preset, announcing the backend
    /// switch state while writing.
    /// </summary>
    public void Apply()
    {
        var path = _pluginHostSettings.SettingPath;
        // Whitespace counts as unset, so a blank path fails here before any message is sent or
        // file touched.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("PluginHostSettings.SettingPath is not set.");
        }

        var options = _coreOptionsMonitor.CurrentValue;
        // The flag is inverted here: a false IsZalsavex2 selects the Zalsavex2 preset and extras,
        // and a true one selects the Review presets.
        var useZalsavex2 = !options.IsZalsavex2;

        // If anything below throws, the false state is sent before the exception propagates to the
        // caller.
        Messenger.Send(new BackendSwitchStateMessage(true));
        try
        {
            ApplySettingsFile(path, useZalsavex2, options.EnvMode);
        }
        catch
        {
            Messenger.Send(new BackendSwitchStateMessage(false));
            throw;
        }
    }

    private void ApplySettingsFile(string path, bool useZalsavex2, EnvMode environment)
    {
        // A missing file is created first, so that SettingsFiles.Load always has a file to read.
        if (!System.IO.File.Exists(path))
        {
            EnsureDefaultSettingsFile(path);
        }

        var settingsFile = SettingsFiles.Load(path);
        var preset = GetPreset(useZalsavex2, environment);
        SettingsFiles.Apply(settingsFile, preset, useZalsavex2);

        // The extras run after the preset so they override whatever the preset wrote for the same
        // keys.
        ApplyBackendSwitchExtras(settingsFile.Root, useZalsavex2);

        SettingsFiles.Save(settingsFile);
    }

    /// <summary>
    /// Picks one of six presets from the flag and the environment; any EnvMode other than Dev or
    /// Staging falls back to the Prod variant, so useZalsavex2 true with Staging gives
    /// DesignStaging, and false with an unlisted mode gives ReviewProd.
    /// </summary>
    internal static SettingsPreset GetPreset(bool useZalsavex2, EnvMode environment) =>
        useZalsavex2
            ? (environment switch
            {
                EnvMode.Dev => SettingsPresets.DesignDev,
                EnvMode.Staging => SettingsPresets.DesignStaging,
                _ => SettingsPresets.DesignProd
            })
            : (environment switch
            {
                EnvMode.Dev => SettingsPresets.ReviewDev,
                EnvMode.Staging => SettingsPresets.ReviewStaging,
                _ => SettingsPresets.ReviewProd
            });

    private void EnsureDefaultSettingsFile(string path)
    {
        // GetDirectoryName yields an empty string for a bare file name, in which case no directory
        // is created.
        var directory = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            System.IO.Directory.CreateDirectory(directory);
        }

        // The minimal file holds only a version and an empty Core object, so the Core extras below
        // have a section to write into.
        var root = new System.Text.Json.Nodes.JsonObject
        {
            ["Version"] = "0.1",
            ["Core"] = new System.Text.Json.Nodes.JsonObject()
        };
        System.IO.File.WriteAllText(
            path,
            root.ToJsonString(Serialization.CoreJsonSerializerOptions.Indented));
        _logger.LogInformation("Created default plugin settings file at {Path}.", path);
    }

    /// <summary>
    /// Adds or removes a few backend-specific keys that are not part of the settings presets
    /// themselves.
    /// </summary>
    private static void ApplyBackendSwitchExtras(
        System.Text.Json.Nodes.JsonObject root, bool useZalsavex20)
    {
        // A missing or non-object Core section is left untouched.
        if (root["Core"] is System.Text.Json.Nodes.JsonObject coreSection)
        {
            if (useZalsavex20)
            {
                coreSection["InstanceProperties"] = false;
                coreSection["MaxRequestSizeInMB"] = 800;
            }
            else
            {
                coreSection.Remove("InstanceProperties");
                coreSection.Remove("MaxRequestSizeInMB");
            }
        }

        // RoomBoundaryOptions is replaced whole on either backend, but only when a Revit object
        // already exists.
        if (root["Revit"] is not System.Text.Json.Nodes.JsonObject revitSection)
        {
            return;
        }

        revitSection["RoomBoundaryOptions"] = new System.Text.Json.Nodes.JsonObject
        {
            ["StoreFreeBoundaryFaces"] = false
        };
    }

    private void HandleOptionsChanged(CorePluginOptions options)
    {
        var backendChanged = _previousOptions.Backend != options.Backend;

        // Ensure the next gRPC call recreates the channel with up-to-date settings.
        var endpointChanged =
            !UriExtensions.UriEqual(_previousOptions.GrpcEndpoint, options.GrpcEndpoint)
            || !UriExtensions.UriEqual(_previousOptions.GrpcWriteEndpoint, options.GrpcWriteEndpoint);
        // A change in either the backend or an endpoint resets the provider once.
        if (backendChanged || endpointChanged)
        {
            _persistenceGrpcClientProvider.Reset();
        }

        if (backendChanged)
        {
            _logger.LogInformation(
                "Core backend changed from {PreviousBackend} to {CurrentBackend}. "
                + "Resetting transport state and reloading Noodle web view.",
                _previousOptions.Backend,
                options.Backend);

            Messenger.Send(new BackendChangedMessage());
        }

        // Stored last so the next notification is compared against this value.
        _previousOptions = options;
    }
}
