namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// Extra data published with an object, such as its bounding box (ArtifactType 3).
/// </summary>
public class DomainArtifact
{
    public Guid ObjectId { get; set; }

    public int? ArtifactType { get; set; }

    public object? Data { get; set; }
}
