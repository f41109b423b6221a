/*
 * Wire parameter names for a fully parametric wall; three of them reuse ParameterBindingNames, so
 * the shared names stay identical.
 */
namespace Zalsavex.Plugin.Core.Transport.V2.NativeGeometry;

internal static class FullyParametricWallParameterNames
{
  public const string Width = "width";
  public const string Curve = "curve";
  public const string Workplane = ParameterBindingNames.Workplane;
  public const string BaseLevelElev = ParameterBindingNames.BaseLevelElev;
  public const string BaseOffset = ParameterBindingNames.BaseOffset;
  public const string TopLevelElev = "top_level_elev";
  public const string TopOffset = "top_offset";
  public const string TopAttachmentMode = "top_attachment_mode";
  /// <summary>
  /// These two are camelCase strings, unlike the snake_case parameter names above, and follow
  /// TopAttachmentMode.
  /// </summary>
  public const string TopAttachmentUnattachedUp = "unattachedUp";
  public const string TopAttachmentLevelAbove = "levelAbove";
}
