/*
 * Builds the fixed set of backend environment presets that settings can choose from. Each private
 * options object groups the endpoints for one product line and stage. Each public preset pairs one
 * of those objects with an identifier and a display name. All lists the six presets in
 * design-then-review, dev-staging-prod order. Static initializers run in textual order, so the
 * options fields must stay above the presets and the presets above All, or they would be read
 * while still null.
 */
using System.Collections.Generic;

namespace Zalsavex.Plugin.Settings;

public static class SettingsPresets
{
    /// <summary>
    /// Design presets use the Zalsavex2 backend with separate read and write gRPC endpoints plus a
    /// notification endpoint.
    /// </summary>
    private static readonly SettingsEnvironmentOptions DesignDevOptions = new()
    {
        Backend = "Zalsavex2",
        ApiEndpoint = "https://control-plane.ue2.dev.platform.example",
        GrpcEndpoint = "https://persistence.ue2.dev.platform.example",
        GrpcWriteEndpoint = "https://change-propagation-server.ue2.dev.platform.example",
        HiveEndpoint = "https://corvus.ue2.dev.platform.example",
        NotificationEndpoint = "https://notification.ue2.dev.platform.example",
    };

    /// <summary>
    /// Staging fills the same five endpoint roles as dev, changing only the environment part of
    /// each host name.
    /// </summary>
    private static readonly SettingsEnvironmentOptions DesignStagingOptions = new()
    {
        Backend = "Zalsavex2",
        ApiEndpoint = "https://control-plane.ue2.staging.platform.example",
        GrpcEndpoint = "https://persistence.ue2.staging.platform.example",
        GrpcWriteEndpoint = "https://change-propagation-server.ue2.staging.platform.example",
        HiveEndpoint = "https://corvus.ue2.staging.platform.example",
        NotificationEndpoint = "https://notification.ue2.staging.platform.example",
    };

    /// <summary>
    /// In production the gRPC read and write endpoints share one host and differ only by path,
    /// while dev and staging use a separate host for each.
    /// </summary>
    private static readonly SettingsEnvironmentOptions DesignProdOptions = new()
    {
        Backend = "Zalsavex2",
        ApiEndpoint = "https://control-plane.ue2.prod.platform.example",
        GrpcEndpoint = "https://design-api.product.example/data-read",
        GrpcWriteEndpoint = "https://design-api.product.example/data-write",
        HiveEndpoint = "https://design.product.example",
        NotificationEndpoint = "https://notification.ue2.prod.platform.example",
    };

    /// <summary>
    /// Review presets use the Zalsavex1 backend and set only the API and Hive endpoints; the gRPC and
    /// notification endpoints stay unset.
    /// </summary>
    private static readonly SettingsEnvironmentOptions ReviewDevOptions = new()
    {
        Backend = "Zalsavex1",
        ApiEndpoint = "https://dev.data.lab.example",
        HiveEndpoint = "https://dev.hive.lab.example",
    };

    private static readonly SettingsEnvironmentOptions ReviewStagingOptions = new()
    {
        Backend = "Zalsavex1",
        ApiEndpoint = "https://staging.data.lab.example",
        HiveEndpoint = "https://hive.ue2.staging.platform.example",
    };

    /// <summary>
    /// Production review endpoints sit on the product domain, while the dev review endpoints use
    /// the lab domain.
    /// </summary>
    private static readonly SettingsEnvironmentOptions ReviewProdOptions = new()
    {
        Backend = "Zalsavex1",
        ApiEndpoint = "https://api.product.example",
        HiveEndpoint = "https://app.product.example",
    };

    public static SettingsPreset DesignDev { get; } = new("design-dev", "Zalsavex Design Dev", DesignDevOptions);

    public static SettingsPreset DesignStaging { get; } = new("design-staging", "Zalsavex Design Staging", DesignStagingOptions);

    public static SettingsPreset DesignProd { get; } = new("design-prod", "Zalsavex Design Prod", DesignProdOptions);

    public static SettingsPreset ReviewDev { get; } = new("review-dev", "Zalsavex Review Dev", ReviewDevOptions);

    public static SettingsPreset ReviewStaging { get; } = new("review-staging", "Zalsavex Review Staging", ReviewStagingOptions);

    public static SettingsPreset ReviewProd { get; } = new("review-prod", "Zalsavex Review Prod", ReviewProdOptions);

    /// <summary>
    /// A new preset must be added here as well as declared above, because All is an explicit list
    /// and is not built by reflection.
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
