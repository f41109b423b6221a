using System;

namespace Zalsavex.Plugin.Core.Services.StandardLibrary;

/// <summary>
/// Well-known identifiers of standard library assets.
/// </summary>
public static class StandardLibraryAssets
{
    public static readonly Guid RoomId = new Guid("e06308bb-cd73-4bbf-8606-aafb7ac2c4cf");
    public static readonly Guid OpeningSimpleId = new Guid("386db20e-dfd8-45c3-a08d-329ac510c19d");
}

/// <summary>
/// Identifies a standard library model by its id and version.
/// </summary>
public readonly struct StandardLibraryModel
{
    /// <summary>
    /// Guid.Empty means not configured; see IsConfigured.
    /// </summary>
    public Guid ModelId { get; }
    public int ModelVersion { get; }

    public bool IsConfigured => ModelId != Guid.Empty;

    public StandardLibraryModel(Guid modelId, int modelVersion)
    {
        ModelId = modelId;
        ModelVersion = modelVersion;
    }
}
