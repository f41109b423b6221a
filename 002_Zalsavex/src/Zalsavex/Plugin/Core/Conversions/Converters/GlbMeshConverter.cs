using Mesh = Almetia.Core.Model.Geometry.Mesh;

namespace Zalsavex.Plugin.Core.Conversions.Converters;

public class GlbMeshConverter : PostConverterBase
{
  #region Public Functions

  public override bool CanConvert(IPostConvertible postConvertible) =>
    postConvertible.ExportedObjects.Any(eo => eo.Schema is MeshSchema);

  // Every element has a corresponding Mesh schema generated from a Glb file, this allows us to use it directly.
  public override IConversionResult Convert(IPostConvertible postConvertible, CancellationToken cancellationToken)
  {
    List<ReadOnlySequence<byte>> glbMeshes = new();
    foreach (ExportedObject exportedObject in postConvertible.ExportedObjects)
    {
      // Cancellation stops collecting GLB data but does not skip the mesh conversion below, so the
      // result can hold fewer GLB sequences than meshes.
      if (cancellationToken.IsCancellationRequested)
      {
        // Abort
        break;
      }

      if (exportedObject.Schema is MeshSchema schema)
      {
        glbMeshes.Add(schema.GetGlbMesh());
      }
    }

    // Unlike the GLB loop, this runs over every exported object, not only those with a MeshSchema.
    List<Mesh> zalsavexMeshes = GetZalsavexMeshes(postConvertible.ExportedObjects).ToList();
    postConvertible.ApplyZalsavexObjects(zalsavexMeshes);

    // The as-cast yields null when the convertible does not implement IAlmetiaRepresentable.
    return new GlbMeshPostResult(postConvertible, postConvertible as IAlmetiaRepresentable, zalsavexMeshes, glbMeshes,
      postConvertible.ChangeType);
  }

  #endregion
}
