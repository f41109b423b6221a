/*
 * Collects parameter keys for fully parametric wall recipes. Three of the keys alias
 * ParameterBindingNames so that the shared names stay identical across recipe types.
 */
using Zalsavex.Plugin.Core.Transport.V2;

namespace Zalsavex.Plugin.Core.Transport.V2.NativeGeometry
{
    /// <summary>
    /// Parameter key names for fully-parametric wall recipes.
    /// </summary>
    internal static class FullyParametricWallParameterNames
    {
        public const string Width = "width";
        public const string Curve = "curve";
        /// <summary>
        /// Workplane, BaseLevelElev and BaseOffset reuse the shared binding constants, so an edit
        /// there changes them here too.
        /// </summary>
        public const string Workplane = ParameterBindingNames.Workplane;
        public const string BaseLevelElev = ParameterBindingNames.BaseLevelElev;
        public const string BaseOffset = ParameterBindingNames.BaseOffset;
        public const string TopLevelElev = "top_level_elev";
        public const string TopOffset = "top_offset";
        public const string TopAttachmentMode = "top_attachment_mode";

        /// <summary>
        /// These two camelCase strings differ in style from the snake_case keys above; going by
        /// their names, they are values for TopAttachmentMode.
        /// </summary>
        public const string TopAttachmentUnattachedUp = "unattachedUp";
        public const string TopAttachmentLevelAbove = "levelAbove";
    }
}
