using Autodesk.Revit.DB;

namespace Zalsavex.Plugin.Revit.Extensions
{
    /// <summary>
    /// Pure XYZ helper for the camera target fallback used by <see cref="CameraInfoViewExtensions"/>.
    /// </summary>
    internal static class CameraTargetFallbackHelper
    {
        /// <summary>
        /// Computes the camera target as a point along the camera forward direction.
        /// When the forward projection from camera to comment is negative, uses its negative; when below 1, uses 1.
        /// </summary>
        internal static XYZ ComputeAlongForward(XYZ origin, XYZ commentOrigin, XYZ forwardDirection)
        {
            // Project comment onto forward direction; if negative, use its negative;
            // if below 1, use 1. Never behind the camera.
            var t = (commentOrigin - origin).DotProduct(forwardDirection);
            // A comment behind the camera is mirrored forward, and one closer than a unit is
            // pushed out to 1; e.g. -3 gives 3 and 0.4 gives 1.
            if (t < 0) t = -t;
            else if (t < 1.0) t = 1.0;
            // The result always lies on the forward ray at distance t, with t at least 1 if
            // forwardDirection is unit length.
            return origin + forwardDirection * t;
        }
    }
}
