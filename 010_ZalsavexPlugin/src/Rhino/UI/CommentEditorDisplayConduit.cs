/*
 * Tracks where a 3D anchor appears on screen in one bound viewport. On each foreground draw of
 * that viewport, it projects Anchor to client pixels, adds Offset, and raises
 * CommentLocationChanged only when the point differs from the last one reported.
 */
using Zalsavex.Plugin.Rhino.Extensions;
using Rhino.Display;
using Rhino.Geometry;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace Zalsavex.Plugin.Rhino.UI;

internal class CommentEditorDisplayConduit : DisplayConduit
{
    /// <summary>
    /// Cleared by Disable, so the first draw after re-enabling always reports a position.
    /// </summary>
    private Point? prevPoint;
    private RhinoViewport? rhinoViewport;
    public Point3d Anchor { get; set; }
    public Size Offset { get; set; }

    public delegate void CommentLocationChangedDelegate(Point point);
    public event CommentLocationChangedDelegate CommentLocationChanged;

    protected override void DrawForeground(DrawEventArgs e)
    {
        base.DrawForeground(e);

        // Draws of other viewports are ignored, as is any draw while no viewport is bound.
        if (!Enabled || rhinoViewport == null || e.Viewport.Id != rhinoViewport.Id)
            return;

        Point screenPoint = GetTopLeft(e.Viewport);
        if (prevPoint != screenPoint)
        {
            prevPoint = screenPoint;
            CommentLocationChanged?.Invoke(screenPoint);
        }
    }

    /// <summary>
    /// Example: an anchor projecting to (100, 50) with Offset (10, -20) gives (110, 30).
    /// </summary>
    public Point GetTopLeft(RhinoViewport viewport) => viewport.WorldToClient(Anchor).ToSdPoint() + Offset;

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
