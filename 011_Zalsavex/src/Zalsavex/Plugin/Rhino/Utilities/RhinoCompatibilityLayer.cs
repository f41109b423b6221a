using System.Runtime.CompilerServices;
using Rhino.DocObjects;
using Rhino.Render;
using Rhino.Runtime;

namespace Zalsavex.Plugin.Rhino.Utilities;

/// <summary>
/// Wide mode of the RhinoCommon is included since Rhino 8.16.
/// This class is compatiblity layer to ensure code could be compiled and used under various Rhino versions without any modifications.
/// </summary>
internal class RhinoCompatibilityLayer
{
  /// <summary>
  /// Kept behind this class so callers compile against one signature across Rhino versions.
  /// </summary>
  public static bool RunningInNetCore()
  {
    return HostUtils.RunningInNetCore;
  }

  public static Material ToMaterial(RenderMaterial renderMaterial)
  {
    // Texture generation is allowed, so textures can be created while converting the material.
    return renderMaterial.ToMaterial(RenderTexture.TextureGeneration.Allow);
  }
}
