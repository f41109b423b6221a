/*
 * Names shared by several parameter sets.
 */
namespace Zalsavex.Plugin.Core.Transport.V2;

/// <summary>
/// Wire parameter names used in <see cref="Zalsavex.Api.V1.ResolvedParameterBinding.ParameterName"/>.
/// </summary>
internal static class ParameterBindingNames
{
  /// <summary>
  /// FullyParametricWallParameterNames reuses Workplane, BaseLevelElev and BaseOffset, so changing
  /// a value here changes it there too.
  /// </summary>
  public const string Workplane = "workplane";
  public const string BaseLevelElev = "base_level_elev";
  public const string BaseOffset = "base_offset";
  public const string Thickness = "thickness";
  public const string FlipExtrudeDirection = "flip_extrude_direction";
  public const string Profile = "profile";
  public const string Number = "number";
}
