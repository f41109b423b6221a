/*
 * Defines a named environment preset and a fixed set of six of them, covering two product lines
 * each against dev, staging and prod. Each preset pairs a stable id and a display name with a
 * SettingsEnvironmentOptions instance. SettingsFiles copies that instance's fields into a loaded
 * settings file. All lists the six presets in a fixed order.
 */
using System.Collections.Generic;

namespace Zalsavex.Plugin.Settings;

/// <summary>
/// The Options instance is held by reference. Its fields are settable, so changing them on a preset
/// changes what every later Apply writes.
/// </summary>
public class SettingsPreset
{
    public SettingsPreset(string id, string displayName, SettingsEnvironmentOptions options)
    {
        Id = id;
        DisplayName = displayName;
        Options = options;
    }

    public string Id { get; }

    public string DisplayName { get; }

    public SettingsEnvironmentOptions Options { get; }
}

/// <summary>
/// Predefined environment combinations (design/review × dev/staging/prod).
/// </summary>
public static class SettingsPresets
{
    /// <summary>
    /// The Design presets set all six fields that SettingsFiles copies.
    /// </summary>
    private static readonly SettingsEnvironmentOptions DesignDevOptions = new()
    {
        Backend = "Zalsavex2",
        ApiEndpoint = "https://control-plane.ue2.dev.vendor-systems.example",
        GrpcEndpoint = "https://persistence.ue2.dev.vendor-systems.example",
        GrpcWriteEndpoint = "https://change-propagation-server.ue2.dev.vendor-systems.example",
        HiveEndpoint = "https://corvus.ue2.dev.vendor-systems.example",
        NotificationEndpoint = "https://notification.ue2.dev.vendor-systems.example",
    };

    private static readonly SettingsEnvironmentOptions DesignStagingOptions = new()
    {
        Backend = "Zalsavex2",
        ApiEndpoint = "https://control-plane.ue2.staging.vendor-systems.example",
        GrpcEndpoint = "https://persistence.ue2.staging.vendor-systems.example",
        GrpcWriteEndpoint = "https://change-propagation-server.ue2.staging.vendor-systems.example",
        HiveEndpoint = "https://corvus.ue2.staging.vendor-systems.example",
        NotificationEndpoint = "https://notification.ue2.staging.vendor-systems.example",
    };

    /// <summary>
    /// For prod, the read, write and hive endpoints sit on different hosts from the dev and staging
    /// pattern. Only the control-plane and notification endpoints follow that pattern.
    /// </summary>
    private static readonly SettingsEnvironmentOptions DesignProdOptions = new()
    {
        Backend = "Zalsavex2",
        ApiEndpoint = "https://control-plane.ue2.prod.vendor-systems.example",
        GrpcEndpoint = "https://design-api.vendor-app.example/data-read",
        GrpcWriteEndpoint = "https://design-api.vendor-app.example/data-write",
        HiveEndpoint = "https://design.vendor-app.example",
        NotificationEndpoint = "https://notification.ue2.prod.vendor-systems.example",
    };

    /// <summary>
    /// The Review presets set only Backend, ApiEndpoint and HiveEndpoint. Applying one removes the
    /// other endpoint keys from a file's Core section.
    /// </summary>
    private static readonly SettingsEnvironmentOptions ReviewDevOptions = new()
    {
        Backend = "Zalsavex1",
        ApiEndpoint = "https://dev.data.vendor-lab.example",
        HiveEndpoint = "https://dev.hive.vendor-lab.example",
    };

    private static readonly SettingsEnvironmentOptions ReviewStagingOptions = new()
    {
        Backend = "Zalsavex1",
        ApiEndpoint = "https://staging.data.vendor-lab.example",
        HiveEndpoint = "https://hive.ue2.staging.vendor-systems.example",
    };

    private static readonly SettingsEnvironmentOptions ReviewProdOptions = new()
    {
        Backend = "Zalsavex1",
        ApiEndpoint = "https://api.vendor-app.example",
        HiveEndpoint = "https://app.vendor-app.example",
    };

    /// <summary>
    /// Static initializers run in textual order, so the options fields must stay above the presets
    /// that use them.
    /// </summary>
    public static SettingsPreset DesignDev { get; } = new(
        "design-dev",
        "Zalsavex Design Dev",
        DesignDevOptions);

    public static SettingsPreset DesignStaging { get; } = new(
        "design-staging",
        "Zalsavex Design Staging",
        DesignStagingOptions);

    public static SettingsPreset DesignProd { get; } = new(
        "design-prod",
        "Zalsavex Design Prod",
        DesignProdOptions);

    public static SettingsPreset ReviewDev { get; } = new(
        "review-dev",
        "Zalsavex Review Dev",
        ReviewDevOptions);

    public static SettingsPreset ReviewStaging { get; } = new(
        "review-staging",
        "Zalsavex Review Staging",
        ReviewStagingOptions);

    public static SettingsPreset ReviewProd { get; } = new(
        "review-prod",
        "Zalsavex Review Prod",
        ReviewProdOptions);

    /// <summary>
    /// This list must stay below the six preset properties. Placed earlier, it would capture null
    /// entries.
    /// </summary>
    public static IReadOnlyList<SettingsPreset> All { get; } =
    [
        DesignDev,
        DesignStaging,
        DesignProd,
        ReviewDev,
        ReviewStaging,
        ReviewProd,
    ];
}
