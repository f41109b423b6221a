namespace Almetia.Core.Serialization.Json.Model
{
    /// <summary>
    /// A JSON object that carries its bounding box as an artifact.
    /// </summary>
    public interface IArtifactable
    {
        Artifact BoundingBox { get; set; }
    }
}
