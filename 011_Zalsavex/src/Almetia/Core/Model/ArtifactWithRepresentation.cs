namespace Almetia.Core.Model
{
  /// <summary>
  /// Combines Artifact and Representation.
  /// </summary>
  public class ArtifactWithRepresentation
  {
    /// <summary>
    /// Either property may be null. Nothing here checks Representation against
    /// Artifact.RepresentationId.
    /// </summary>
    public Artifact Artifact { get; set; }
    public IRepresentation Representation { get; set; }
  }
}
