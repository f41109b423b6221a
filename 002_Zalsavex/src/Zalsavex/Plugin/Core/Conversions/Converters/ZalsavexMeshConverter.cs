/*
 * Builds ExternalMesh objects with vertices, faces, base colour and opacity from each exported
 * object's MeshSchema, applies them to the convertible and wraps it in a ZalsavexMeshPostResult.
 * An object with properties becomes one mesh whose sub-meshes are merged and given the first
 * material. An object without properties becomes one mesh per sub-mesh, each with its own
 * material. Both paths start from the base class's metadata-only ExternalMesh and then fill in the
 * geometry.
 */
using AlmetiaMesh = Almetia.Core.Model.Geometry.Mesh;
using Mesh = Zalsavex.Plugin.Core.Models.Geometry.Mesh;

namespace Zalsavex.Plugin.Core.Conversions.Converters;

/// <summary>
///   converts zalsavex mesh to IConversion
/// </summary>
public class ZalsavexMeshConverter : PostConverterBase
{
  #region Public Functions

  public override bool CanConvert(IPostConvertible postConvertible) =>
    postConvertible.ExportedObjects.Any(eo => IsSchemaSupported(eo.Schema));

  public override IConversionResult Convert(IPostConvertible postConvertible, CancellationToken cancellationToken)
  {
    cancellationToken.ThrowIfCancellationRequested();

    // Non-mesh objects are filtered out first because GetZalsavexMesh casts the schema to
    // MeshSchema unconditionally.
    List<AlmetiaMesh> zalsavexMeshes = GetZalsavexMeshes(
      postConvertible.ExportedObjects.Where(eo => IsSchemaSupported(eo.Schema))).ToList();

    postConvertible.ApplyZalsavexObjects(zalsavexMeshes);

    return new ZalsavexMeshPostResult(postConvertible, postConvertible as IAlmetiaRepresentable, zalsavexMeshes,
      postConvertible.ChangeType);
  }

  #endregion

  #region Protected Functions

  /// <summary>
  /// SelectMany flattens the results, since one exported object may yield several meshes.
  /// </summary>
  protected override IEnumerable<AlmetiaMesh> GetZalsavexMeshes(IEnumerable<ExportedObject> exportedObjects) =>
    exportedObjects.SelectMany(eo => GetZalsavexMeshes(eo));

  protected override AlmetiaMesh GetZalsavexMesh(ExportedObject exportedObject)
  {
    MeshSchema schema = (MeshSchema)exportedObject.Schema;
    (List<double> vertices, List<int> faces) = CombineMeshes(schema.Meshes);

    // Designs only has one material per element.
    Material firstMaterial = schema.Materials[0];
    return GetZalsavexMesh(exportedObject, vertices, faces, firstMaterial);
  }

  #endregion

  #region Private Functions

  private IEnumerable<AlmetiaMesh> GetZalsavexMeshes(ExportedObject exportedObject)
  {
    // For example, an object with no properties and three sub-meshes gives three meshes, while the
    // same object with properties gives one merged mesh.
    if (exportedObject.Properties.Count > 0)
    {
      yield return GetZalsavexMesh(exportedObject);
    }
    else
    {
      foreach (AlmetiaMesh mesh in GetZalsavexMeshesByMaterial(exportedObject))
      {
        yield return mesh;
      }
    }
  }

  private IEnumerable<AlmetiaMesh> GetZalsavexMeshesByMaterial(ExportedObject exportedObject)
  {
    MeshSchema schema = (MeshSchema)exportedObject.Schema;
    int meshesCount = schema.Meshes.Count;

    for (int i = 0; i < meshesCount; i++)
    {
      Mesh mesh = schema.Meshes[i];
      Material material = schema.Materials[mesh.MaterialIndex];
      // The index is added only when there is more than one sub-mesh, so a lone sub-mesh keeps the
      // object's own source id.
      int? idx = meshesCount > 1 ? i : null;

      yield return GetZalsavexMesh(exportedObject, mesh.Vertices, mesh.Faces, material, idx);
    }
  }

  private ExternalMesh GetZalsavexMesh(ExportedObject exportedObject, List<double> vertices, List<int> faces,
    Material material, int? idx = null)
  {
    // Calling base skips the override above, which would merge the meshes again; the cast holds
    // because the base version builds an ExternalMesh.
    ExternalMesh externalMesh = (ExternalMesh)base.GetZalsavexMesh(exportedObject);
    if (idx is not null)
    {
      externalMesh.SourceProperties.SourceId = exportedObject.ExternalId.AppendSuffixToExternalId(idx.Value.MeshSuffix());
    }

    externalMesh.Vertices = vertices;
    externalMesh.Faces = faces;
    externalMesh.BaseColor = material.GetBaseColor();
    externalMesh.Opacity = material.Opacity;

    return externalMesh;
  }

  private static (List<double>, List<int>) CombineMeshes(List<Mesh> meshes)
  {
    if (meshes.Count == 1)
    {
      // A single mesh's own lists are returned, so the resulting ExternalMesh shares those lists
      // with the schema.
      return (meshes[0].Vertices, meshes[0].Faces);
    }

    List<double> vertices = new();
    List<int> faces = new();
    int lastPos = 0;

    foreach (Mesh mesh in meshes)
    {
      // Add the vertices.
      vertices.AddRange(mesh.Vertices);

      // Add the faces, need to sum the indexes of the points depending on where each vertex is located on the array.
      for (int i = 0; i < mesh.Faces.Count; i += 4)
      {
        faces.Add(mesh.Faces[i + 0]);
        faces.Add(lastPos + mesh.Faces[i + 1]);
        faces.Add(lastPos + mesh.Faces[i + 2]);
        faces.Add(lastPos + mesh.Faces[i + 3]);
      }

      // Vertex doubles are counted in threes, so dividing by 3 gives the number of points added,
      // which is the offset for the next mesh's indices.
      lastPos += mesh.Vertices.Count / 3;
    }

    return (vertices, faces);
  }

  private static bool IsSchemaSupported(IGeometrySchema schema) => schema is MeshSchema;

  #endregion
}
