/*
 * Tracks where a comment editor should sit on screen; it draws nothing itself. On each foreground
 * pass in the viewport it was enabled for, it projects Anchor to client pixels, adds Offset, and
 * raises CommentLocationChanged only when that point differs from the last one. Disable clears the
 * viewport and cached point, so the next Enable reports again.
 */
using Rhino.Display;
using Rhino.Geometry;
using System.Drawing;
using Point = System.Drawing.Point;
using Zalsavex.Plugin.Rhino.Extensions;

namespace Zalsavex.Plugin.Rhino.UI
{
    internal class CommentEditorDisplayConduit : DisplayConduit
    {
        public Point3d Anchor { get; set; }
        public Size Offset { get; set; }
        public delegate void CommentLocationChangedDelegate(Point point);
        public event CommentLocationChangedDelegate CommentLocationChanged;

        private Point? prevPoint = null;
        private RhinoViewport rhinoViewport = null;

        protected override void DrawForeground(DrawEventArgs e)
        {
            base.DrawForeground(e);

            if (!Enabled || rhinoViewport == null || e.Viewport.Id != rhinoViewport.Id)
                return;

            var topLeft = GetTopLeft(e.Viewport);
            if (topLeft != prevPoint)
            {
                prevPoint = topLeft;
                CommentLocationChanged?.Invoke(topLeft);
            }
        }

        public Point GetTopLeft(RhinoViewport viewport)
        {
            // For example, an anchor that projects to (200,150) with Offset (10,-20) gives a
            // top-left of (210,130).
            return viewport.WorldToClient(Anchor).ToSdPoint() + Offset;
        }

        public void Disable()
        {
            Enabled = false;
            prevPoint = null;
            rhinoViewport = null;
        }

        public void Enable(RhinoViewport viewport)
        {
            rhinoViewport = viewport;
            Enabled = true;
        }
    }
}
