using System.Collections.Generic;

namespace Almetia.Core.Model
{
    /// <summary>
    /// Camera of a viewer (view, comment, viewport). TransformationMatrix places the camera;
    /// ProjectionType is "ortho" or "perspective", Fov applies to perspective only, and
    /// Left/Right/Bottom/Top bound an orthographic frustum.
    /// </summary>
    public class Camera
    {
        public List<double> TransformationMatrix { get; set; }
        public string ProjectionType { get; set; }
        public double? Fov { get; set; }
        public double? Zoom { get; set; }
        public double? Aspect { get; set; }
        public double? Near { get; set; }
        public double? Far { get; set; }
        public double? Left { get; set; }
        public double? Right { get; set; }
        public double? Bottom { get; set; }
        public double? Top { get; set; }
    }
}
