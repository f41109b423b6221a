/*
 * Base for post converters, where subclasses supply CanConvert and Convert. The default mapping
 * they may reuse turns each exported object into an ExternalMesh that holds its properties, unit,
 * parent id, and external and source properties, but no geometry.
 */
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Mesh = Almetia.Core.Model.Geometry.Mesh;

namespace Zalsavex.Plugin.Core.Conversions.Converters;
#nullable enable
public abstract class PostConverterBase : IPostConverter
{
  #region Public Functions

  public abstract bool CanConvert(IPostConvertible postConvertible);

  public abstract IConversionResult Convert(IPostConvertible postConvertible, CancellationToken cancellationToken);

  #endregion

  #region Protected Functions

  protected virtual IEnumerable<Mesh> GetZalsavexMeshes(IEnumerable<ExportedObject> exportedObjects)
  {
    // Runs lazily; because GetZalsavexMesh is virtual, an override there also changes what this
    // returns.
    return exportedObjects.Select(eo => GetZalsavexMesh(eo));
  }

  protected virtual Mesh GetZalsavexMesh(ExportedObject exportedObject)
  {
    return new ExternalMesh
    {
      Properties = exportedObject.Properties,
      Unit = exportedObject.Unit,
      ParentObjectId = exportedObject.ParentObjectId,
      ExternalProperties = exportedObject.ExternalProperties,
      SourceProperties = SourcePropertiesProvider.CreateSourceProperties(exportedObject.SourceProperties)
    };
  }

  #endregion
}
