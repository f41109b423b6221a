using Almetia.Core.Model;
using Almetia.Core.Model.Geometry;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Conversions.Results
{
  /// <summary>
  /// Adds nothing to the base class. It differs from GlbMeshPostResult in carrying no GLB bytes and
  /// not implementing IAlmetiaRepresentable.
  /// </summary>
  internal class ZalsavexMeshPostResult : MeshPostResultBase
  {
    public ZalsavexMeshPostResult(IConversionResult conversionResult, IAlmetiaRepresentable representable, IList<Mesh> zalsavexObjects, ChangeType changeType) : base(conversionResult, representable, zalsavexObjects, changeType)
    {
    }
  }
}
