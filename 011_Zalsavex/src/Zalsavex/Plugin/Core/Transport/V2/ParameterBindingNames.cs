/*
 * Defines snake_case parameter keys shared across recipe types; FullyParametricWallParameterNames
 * reuses three of them.
 */
namespace Zalsavex.Plugin.Core.Transport.V2
{
    internal static class ParameterBindingNames
    {
        public const string Workplane = "workplane";

        public const string BaseLevelElev = "base_level_elev";

        public const string BaseOffset = "base_offset";

        public const string Thickness = "thickness";

        public const string FlipExtrudeDirection = "flip_extrude_direction";

        public const string Profile = "profile";

        public const string Number = "number";
    }
}
