using System;

namespace Zalsavex.Plugin.Core.Services.StandardLibrary;

/// <summary>Static Guids for the standard libraries.</summary>
public static class StandardLibraryAssets
{
    /// <summary>
    /// Fixed ids so every install refers to the same library.
    /// </summary>
    public static readonly Guid RoomId = new("e06308bb-cd73-4bbf-8606-aafb7ac2c4cf");
    public static readonly Guid OpeningSimpleId = new("386db20e-dfd8-45c3-a08d-329ac510c19d");
}

/// <summary>
/// A configured standard library model (e.g. Rooms, Openings (Simple)).
/// </summary>
public readonly struct StandardLibraryModel
{
    /// <summary>The model's id.</summary>
    public Guid ModelId { get; }

    /// <summary>The model's version.</summary>
    public int ModelVersion { get; }

    /// <summary>
    /// A default-constructed struct has an empty ModelId, so it reports as not configured; the
    /// version is not checked.
    /// </summary>
    public bool IsConfigured => ModelId != Guid.Empty;

    public StandardLibraryModel(Guid modelId, int modelVersion)
    {
        ModelId = modelId;
        ModelVersion = modelVersion;
    }
}
