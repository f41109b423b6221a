/*
 * Snake_case wire names for hosted-opening parameters, together with a default display name and
 * numeric field and reference ids.
 */
namespace Zalsavex.Plugin.Core.Transport.V2.HostedOpening;

/// <summary>
/// Wire parameter names used for hosted openings.
/// </summary>
internal static class HostedOpeningParameterNames
{
  public const string Width = "width";
  public const string Height = "height";
  public const string WallThickness = "wall_thickness";
  public const string CutExtrusion = "cut_extrusion";

  public const string HostSurfaceParametricCoordinate = "host_surface_parametric_coordinate";

  public const string SillLevelElev = "sill_level_elev";
  public const string SillHeight = "sill_height";

  /// <summary>
  /// This is display text, not a parameter name.
  /// </summary>
  public const string DefaultDisplayName = "Opening";

  /// <summary>
  /// ReferenceGeometryEntriesField and ResolvedParametersValuesField are separate constants that
  /// both hold 1.
  /// </summary>
  public const uint ReferenceGeometryEntriesField = 1;

  public const uint ResolvedParametersValuesField = 1;

  public const uint FrontReferenceId = 10;
  public const uint WallCenterReferenceId = 3;
}
