using System;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// A change to one model of a project, as pushed on the project's models channel.
/// </summary>
public sealed class ModelsChange
{
    public ModelsChangeType Type { get; }

    public Guid ProjectId { get; }

    public Guid ModelId { get; }

    public ModelsChange(ModelsChangeType type, Guid projectId, Guid modelId)
    {
        Type = type;
        ProjectId = projectId;
        ModelId = modelId;
    }

    public override string ToString() => $"{Type} model {ModelId} in project {ProjectId}";
}
