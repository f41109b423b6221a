/*
 * Abstract base for geometry post results that carry a list of meshes. It passes the source result
 * and the optional representable to GeometryPostResult.
 */
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Conversions.Results
{
  public abstract class MeshPostResultBase : GeometryPostResult
  {
    /// <summary>
    /// Stored by reference. GlbMeshPostResult sets PropertyBlobRepresentations on these same mesh
    /// objects.
    /// </summary>
    public IList<Mesh> Meshes { get; }

    protected MeshPostResultBase(IConversionResult conversionResult, IAlmetiaRepresentable representable, IList<Mesh> meshes, ChangeType changeType) : base(conversionResult, representable, changeType)
    {
      meshes.ThrowIfNull(nameof(meshes));
      Meshes = meshes;
    }
  }
}
