using System;
using System.Text.Json;

namespace Almetia.Core.Model
{
  /// <summary>
  /// Describes an atomic manipulation of some object's data. Artifacts combine serialized data
  /// that express some change relative to some previous state.
  /// </summary>
  public class Artifact
  {
    // Unique Guid for the Changeset that this Artifact was created during. 
    public Guid ChangesetId { get; set; }
    // Unique Guid for the Object that this Artifact represents.
    public Guid ObjectId { get; set; }
    // Unique Guid for the Representation that this Artifact is scoped to.
    public Guid RepresentationId { get; set; }
    // The Type that this Artifact is scoped to.
    public int? ArtifactType { get; set; }
    // Serialized data that this Artifact represents
    public JsonDocument Data { get; set; }
    // What process was underlying for the artifact creation.
    public int? Process { get; set; }
  }
}
