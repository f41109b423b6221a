/*
 * Holds the string parameter keys and the uint field and reference numbers used for hosted opening
 * recipes.
 */
namespace Zalsavex.Plugin.Core.Transport.V2.HostedOpening
{
    /// <summary>Canonical parameter and reference-geometry names for hosted opening recipes.</summary>
    internal static class HostedOpeningParameterNames
    {
        public const string Width = "width";

        public const string Height = "height";

        public const string WallThickness = "wall_thickness";

        public const string CutExtrusion = "cut_extrusion";

        public const string HostSurfaceParametricCoordinate = "host_surface_parametric_coordinate";

        public const string SillLevelElev = "sill_level_elev";

        public const string SillHeight = "sill_height";

        public const string DefaultDisplayName = "Opening";

        /// <summary>
        /// Both field numbers equal 1 but are separate constants, so changing one leaves the other
        /// intact.
        /// </summary>
        public const uint ReferenceGeometryEntriesField = 1;

        public const uint ResolvedParametersValuesField = 1;

        /// <summary>
        /// Reference ids 10 and 3 are const, so their values are compiled into each use as
        /// literals.
        /// </summary>
        public const uint FrontReferenceId = 10;

        public const uint WallCenterReferenceId = 3;
    }
}
