using System.Drawing;
using System.Drawing.Printing;
using Zalsavex.Plugin.Rhino.Comments;
using Rhino.Display;
using Rhino.Geometry;
namespace Zalsavex.Plugin.Rhino.UI;
using CameraPlaneTransform = Transform;
using ScreenRectangle = Rectangle;
internal class ViewportCommentCameraCenteringUtility
{
    public static Transform CalculateCenteringTransform(
        RhinoViewport viewport,
        Point3d basePoint,
        ScreenRectangle commentBounds)
    {
        // Bounds arrive in viewport client pixels, the same space as the comment bounds, so the
        // origin of both is the viewport's top-left corner.
        var viewportBounds = viewport.Bounds;
        viewport.GetCameraFrame(out var cameraPlane);
        // Only the frame's orientation is kept; zeroing the origin turns the change of basis into
        // a pure rotation, so it maps a direction without adding the camera position.
        cameraPlane.Origin = Point3d.Origin;
        // Maps camera-plane X and Y (screen right and up) into world coordinates, used to turn a
        // 2D pixel offset into a world translation.
        var cameraPlaneTransform = Transform.ChangeBasis(cameraPlane, Plane.WorldXY);
        // Pixels per world unit at the comment's base point; a 40 pixel offset at 20 pixels per
        // unit becomes a 2 unit move.
        viewport.GetWorldToScreenScale(basePoint, out var pixelsPerUnit);

        var parameters = new CameraParameters
        {
            ViewportBounds = viewportBounds,
            CommentBounds = commentBounds,
            PixelsPerUnit = pixelsPerUnit,
            CameraPlaneTransform = cameraPlaneTransform
        };

        // camera moves only within its own plane (no need to change lens or rotate),
        // offsets shifted along X,Y only
        if (CalculateCamera2DOffsets(parameters))
            return CreateTranslation(
                parameters.OffsetX / pixelsPerUnit,
                (-parameters.OffsetY) / pixelsPerUnit,
                parameters.CameraPlaneTransform
            );

        // Identity means the comment already sits where it should and the camera stays put.
        return Transform.Identity;
    }

    // Creates a camera translation transform from given pixel offsets
    private static Transform CreateTranslation(double dx, double dy, CameraPlaneTransform cameraPlaneTransform)
    {
        // Screen Y grows downward while camera-plane Y grows upward, so the caller has already
        // negated the Y offset before it reaches here.
        var translationVector = new Point3d(dx, dy, 0);
        translationVector.Transform(cameraPlaneTransform);
        return Transform.Translation(translationVector.X, translationVector.Y, translationVector.Z);
    }

    // Adjust the camera within the 2D camera-plane to center the comment label in the viewport
    // Returns true if the camera was adjusted
    private static bool CalculateCamera2DOffsets(CameraParameters parameters)
    {
        // Offsets not set by a branch stay zero, so an axis that needs no correction is left
        // unmoved.
        var changed = false;

        // If the comment bounds is larger than the safe viewport bounds, align the comment top-left with the safe viewport bounds
        if (parameters.SafeViewportBounds.Width < parameters.CommentBounds.Width
            && parameters.SafeViewportBounds.Height < parameters.CommentBounds.Height)
        {
            var safeViewportBounds = parameters.SafeViewportBounds;
            // Only the top-left corner is checked because an oversized label can never fit, so its
            // start is what must be visible.
            if (!safeViewportBounds.Contains(parameters.CommentBounds.Location))
            {
                parameters.OffsetX = parameters.CommentBounds.X - safeViewportBounds.Left;
                parameters.OffsetY = parameters.CommentBounds.Y - safeViewportBounds.Top;
                changed = true;
            }
        }
        // If the comment header is not visible at all in the viewport - center it maintaining its height
        else if (!parameters.ViewportBounds.Contains(parameters.CommentBounds)
                 && !parameters.ViewportBounds.IntersectsWith(parameters.CommentBounds))
        {
            // Centres horizontally using widths only; with ViewportBounds.X at zero this puts the
            // label's left at (width - labelWidth) / 2.
            parameters.OffsetX = parameters.CommentBounds.X - (parameters.ViewportBounds.Width - parameters.CommentBounds.Width) / 2;
            // Vertically the top snaps to the safe top instead of centring, so the header is what
            // becomes visible.
            parameters.OffsetY = parameters.CommentBounds.Y - parameters.SafeViewportBounds.Top;
            changed = true;
        }
        // If the comment header intersects with the viewport restrict it to the safe bounds
        else if (parameters.ViewportBounds.IntersectsWith(parameters.CommentBounds)
                 || parameters.SafeViewportBounds.IntersectsWith(parameters.CommentBounds)
                 || !parameters.SafeViewportBounds.Contains(parameters.CommentBounds))
        {
            // If the comment is taller than the safe bounds or its top is above them - show the header
            if (parameters.SafeViewportBounds.Height < parameters.CommentBounds.Height
                || parameters.CommentBounds.Y < parameters.SafeViewportBounds.Top)
            {
                // Move the camera down to snap the comment header top to the safe bounds top
                parameters.OffsetY = parameters.CommentBounds.Top - parameters.SafeViewportBounds.Top;
                // The top takes priority over the bottom, so a label taller than the safe area
                // shows its header and clips its lower part.
                changed = true;
            }
            // Otherwise, if the bottom is outside the safe bounds - snap the bottom to the bottom of the safe bound
            else if (parameters.CommentBounds.Bottom > parameters.SafeViewportBounds.Bottom)
            {
                parameters.OffsetY = parameters.CommentBounds.Bottom - parameters.SafeViewportBounds.Bottom;
                changed = true;
            }

            // If the CommentHeader left is outside the safe bounds - snap the left to the left side of the safe bounds
            if (parameters.CommentBounds.X < parameters.SafeViewportBounds.Left)
            {
                // Left is checked before right, so a label wider than the safe area keeps its left
                // edge visible.
                parameters.OffsetX = parameters.CommentBounds.Left - parameters.SafeViewportBounds.Left;
                changed = true;
            }
            // If the CommentHeader right is outside the safe bounds - snap the right to the right side of the safe bounds
            else if (parameters.CommentBounds.Right > parameters.SafeViewportBounds.Right)
            {
                parameters.OffsetX = parameters.CommentBounds.Right - parameters.SafeViewportBounds.Right;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Holds inputs and results for one calculation; the offsets are in pixels, measured as comment
    /// position minus target position.
    /// </summary>
    private class CameraParameters
    {
        /// <summary>
        /// Left and right margins are twice the icon size and top and bottom are one icon size;
        /// with a 16 pixel icon the safe area loses 64 pixels of width and 32 of height.
        /// </summary>
        private static readonly Margins margins = new(
                CommentRhinoObject.ScaledIconSize * 2,
                CommentRhinoObject.ScaledIconSize,
                CommentRhinoObject.ScaledIconSize * 2,
                CommentRhinoObject.ScaledIconSize);

        private ScreenRectangle viewportBounds;

        public ScreenRectangle ViewportBounds
        {
            get => viewportBounds;
            set
            {
                // Setting the viewport recomputes the safe bounds, so margins always follow the
                // latest viewport; a very small viewport can give a negative safe width or height.
                viewportBounds = value;
                SafeViewportBounds = new ScreenRectangle(
                    viewportBounds.X + margins.Left,
                    viewportBounds.Y + margins.Top,
                    viewportBounds.Width - margins.Left - margins.Right,
                    viewportBounds.Height - margins.Top - margins.Bottom
                );
            }
        }

        // the viewport area that's allowed to be covered by the explicit comments (comments detail empty areas shouldn't be covered)
        public ScreenRectangle SafeViewportBounds { get; private set; }
        public ScreenRectangle CommentBounds { get; set; }
        public double PixelsPerUnit { get; set; }
        public CameraPlaneTransform CameraPlaneTransform { get; set; }
        public int OffsetX { get; set; }
        public int OffsetY { get; set; }
    }
}
