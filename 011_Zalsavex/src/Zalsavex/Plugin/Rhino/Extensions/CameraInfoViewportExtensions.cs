using System;
using System.Collections.Generic;
using System.Drawing;
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Zalsavex.Plugin.Rhino.Extensions;
using Zalsavex.Plugin.Rhino.Utilities;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Point = Almetia.Core.Model.Geometry.Point;

namespace Zalsavex.Plugin.Rhino.Extensions
{
    /// <summary>
    /// Extension methods for the <see cref="RhinoViewport"/> class.
    /// </summary>
    internal static class CameraInfoViewportExtensions
    {
        /// <summary>
        /// These strings are written as the camera projection type and must match what the comment
        /// consumer expects.
        /// </summary>
        private const string PerspectiveProjectionType = "perspective";
        private const string OrthographicProjectionType = "ortho";

        /// <summary>
        /// Fallback clip distances and field of view in degrees, used only when the frustum or lens
        /// length cannot be read.
        /// </summary>
        private const double NearPlane = 0.1;
        private const double FarPlane = 50000;
        private const double FOV = 60;

        /// <summary>
        /// Get camera target position using given scale factor in meters.
        /// </summary>
        /// <param name="viewport">The Rhino viewport.</param>
        /// <param name="origin">The custom origin (in meters).</param>
        /// <param name="units">The unit settings.</param>
        /// <returns>Camera target position.</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static Point GetCameraTarget(this RhinoViewport viewport, Point origin, UnitSettings units)
        {
            // Throws ArgumentNullException before any viewport member is read.
            viewport.ThrowIfNull(nameof(viewport));

            // In two-point perspective the stored target may not lie at the screen centre, so it
            // is recomputed from the centre ray.
            var cameraTarget = viewport.IsTwoPointPerspectiveProjection
                ? GetCameraTargetForTwoPointProjection(viewport)
                : viewport.CameraTarget;
            // The point is scaled into target units first, and only then made relative to the
            // origin, which must be in the same units.
            var almetiaTarget = cameraTarget
                .ToScaledDomainPoint(units)
                .ToAlmetia(units.TargetUnit);

            return new Point
            {
                X = almetiaTarget.X - origin.X,
                Y = almetiaTarget.Y - origin.Y,
                Z = almetiaTarget.Z - origin.Z,
                Unit = units.TargetUnit.ToAlmetia()
            };
        }

        /// <summary>
        /// Capture camera information from a Rhino viewport and apply it to an AlmetiaComment.
        /// Sets up the camera parameters (position, direction, projection) based on whether
        /// the viewport uses perspective or orthographic projection.
        /// </summary>
        /// <param name="viewport">The Rhino viewport to extract camera information from.</param>
        /// <param name="target">The target point to use for calculating the transformation matrix.</param>
        /// <param name="almetiaComment">The AlmetiaComment to apply the camera information to.</param>
        /// <param name="logger">The logger instance for debugging information.</param>
        /// <param name="units">The unit settings.</param>
        /// <exception cref="ArgumentNullException"><paramref name="viewport"/> is null.</exception>
        public static void CaptureCommentCameraInformation(this RhinoViewport viewport, DomainPoint3D target, AlmetiaComment almetiaComment, UnitSettings units, ILogger logger)
        {
            // The comment target becomes the origin, so the camera matrix and the camera target
            // are both expressed relative to it.
            var almetiaTarget = target.ToAlmetia(units.TargetUnit);
            var camera = viewport.GetCameraInformation(almetiaTarget, units, logger);

            if (camera != null)
            {
                almetiaComment.Camera = camera;
                // The camera target is set only when camera capture succeeded, so the comment
                // never holds a target without a camera.
                almetiaComment.CameraTarget = viewport.GetCameraTarget(almetiaTarget, units);

                logger.LogDebug("Camera information captured for comment {CommentId}.", almetiaComment.ObjectId);
            }
            else
            {
                logger.LogWarning("Failed to capture camera information for comment {CommentId}.", almetiaComment.ObjectId);
            }
        }

        /// <summary>
        /// Capture camera information from a Rhino viewport and apply it to <see cref="DomainComment"/>.
        /// </summary>
        /// <param name="viewport">The Rhino viewport to extract camera information from.</param>
        /// <param name="target">The target point to use for calculating the transformation matrix.</param>
        /// <param name="comment">The <see cref="DomainComment"/> to apply the camera information to.</param>
        /// <param name="logger">The logger instance for debugging information.</param>
        /// <param name="units">The unit settings.</param>
        /// <exception cref="ArgumentNullException"><paramref name="viewport"/> is null.</exception>
        public static void CaptureCommentCameraInformation(this RhinoViewport viewport, DomainPoint3D target, DomainComment comment, UnitSettings units, ILogger logger)
        {
            // Only the camera target is stored on this comment type; the camera itself is computed
            // as the success test and then discarded.
            var almetiaTarget = target.ToAlmetia(units.TargetUnit);
            var camera = viewport.GetCameraInformation(almetiaTarget, units, logger);

            if (camera != null)
            {
                var cameraTarget = viewport.GetCameraTarget(almetiaTarget, units);
                comment.CameraTarget = cameraTarget.ToDomain();
                comment.CameraTargetUnit = units.TargetUnit;

                logger.LogDebug("Camera information captured for comment {CommentId}.", comment.ObjectId);
            }
            else
            {
                logger.LogWarning("Failed to capture camera information for comment {CommentId}.", comment.ObjectId);
            }
        }

        /// <summary>
        /// Get camera information including perspective or orthographic settings.
        /// </summary>
        /// <param name="viewport">The Rhino viewport.</param>
        /// <param name="origin">Origin offset for the center of a 3D scene.</param>
        /// <param name="units">The unit settings.</param>
        /// <param name="logger">The logger instance for debugging information.</param>
        /// <returns>Camera information or null if retrieval fails.</returns>
        public static Camera GetCameraInformation(this RhinoViewport viewport, Point origin, UnitSettings units, ILogger logger = null)
        {
            viewport.ThrowIfNull(nameof(viewport));

            try
            {
                // Any projection that is not perspective, including parallel views, takes the
                // orthographic path.
                return viewport.IsPerspectiveProjection
                    ? SetPerspectiveCameraInformation(viewport, origin, units, logger)
                    : SetOrthographicCameraInformation(viewport, origin, units, logger);
            }
            catch (Exception ex)
            {
                // Failures are logged and turned into null, so callers must check for null rather
                // than catch.
                logger?.LogWarning(ex, "Failed to extract camera information from viewport.");
                return null;
            }
        }

        #region Private Camera Methods

        /// <summary>
        /// Set perspective camera information for a ALMETIA comment.
        /// </summary>
        private static Camera SetPerspectiveCameraInformation(RhinoViewport viewport, Point origin, UnitSettings units, ILogger logger)
        {
            try
            {
                // Zoom is fixed at 1 for perspective; framing comes from the matrix and the field
                // of view instead.
                var camera = new Camera
                {
                    ProjectionType = PerspectiveProjectionType,
                    TransformationMatrix = CreatePerspectiveTransformationMatrix(viewport, origin, units),
                    Zoom = 1 // No zoom
                };

                // Must run after the camera exists because it sets Fov, Near and Far on it.
                SetClippingPlanesAndFieldOfView(camera, viewport, units);

                logger?.LogDebug("Perspective camera set: FOV={Fov}, Aspect={Aspect}.", camera.Fov, camera.Aspect);
                return camera;
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Failed to set perspective camera information.");
                // Rethrown so the outer caller turns it into a null result after logging here.
                throw;
            }
        }

        /// <summary>
        /// Set orthographic camera information for an ALMETIA comment.
        /// </summary>
        private static Camera SetOrthographicCameraInformation(RhinoViewport viewport, Point origin, UnitSettings units, ILogger logger)
        {
            try
            {
                var camera = new Camera
                {
                    ProjectionType = OrthographicProjectionType,
                    TransformationMatrix = CreateOrthographicTransformationMatrix(viewport, origin, units)
                };

                // The bounds are taken from the frustum, or from the screen size when the frustum
                // cannot be read.
                SetOrthographicBounds(camera, viewport, units);

                logger?.LogDebug(
                    "Orthographic camera set: Dimensions={Width}x{Height}, Zoom={Zoom}.",
                    Math.Abs((camera.Right - camera.Left) ?? 0),
                    Math.Abs((camera.Top - camera.Bottom) ?? 0),
                    camera.Zoom);

                return camera;
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Failed to set orthographic camera information.");
                throw;
            }
        }

        /// <summary>
        /// Create transformation matrix for perspective camera projection (perspective).
        /// </summary>
        private static List<double> CreatePerspectiveTransformationMatrix(RhinoViewport viewport, Point origin, UnitSettings units)
        {
            var viewCentreLocation = viewport.CameraLocation;
            var viewVector = viewport.CameraDirection;
            var upVector = viewport.CameraUp;
            // Direction cross up gives the right-hand side axis; the up vector is then recomputed
            // so all three axes are mutually perpendicular.
            var sideVector = Vector3d.CrossProduct(viewVector, upVector);
            var newUpVector = Vector3d.CrossProduct(sideVector, viewVector);
            sideVector.Unitize();
            newUpVector.Unitize();
            viewVector.Unitize();

            return ConstructTransformationMatrix(sideVector, newUpVector, viewVector, viewCentreLocation, origin, units);
        }

        /// <summary>
        /// Create transformation matrix for orthographic camera projection.
        /// </summary>
        private static List<double> CreateOrthographicTransformationMatrix(RhinoViewport viewport, Point origin, UnitSettings units)
        {
            // With no camera frame there are no axes to build a matrix from, so the exception is
            // caught in GetCameraInformation, which returns null.
            if (viewport.GetCameraFrame(out var plane))
            {
                return ConstructTransformationMatrix(
                    plane.XAxis, plane.YAxis, -plane.ZAxis,
                    plane.Origin,
                    origin,
                    units);
            }
            else
            {
                throw new InvalidOperationException($"Can't get camera frame");
            }
        }

        /// <summary>
        /// Construct transformation matrix from camera vectors and position.
        /// </summary>
        private static List<double> ConstructTransformationMatrix(
            Vector3d xAxis, Vector3d yAxis, Vector3d zAxis, Point3d eye,
            Point origin, UnitSettings units)
        {
            // Only the eye position is scaled to target units; the axis vectors are directions and
            // stay unscaled.
            var appliedEye = eye.ToScaledDomainPoint(units).ToAlmetia(units.TargetUnit);

            // Column-major 4x4 matrix whose columns are side, up, the negated view direction (the
            // camera looks down its own -Z) and the eye translation.
            return new()
            {
                xAxis.X, xAxis.Y, xAxis.Z, 0,
                yAxis.X, yAxis.Y, yAxis.Z, 0,
               -zAxis.X, -zAxis.Y, -zAxis.Z, 0,
                appliedEye.X - origin.X, appliedEye.Y - origin.Y, appliedEye.Z - origin.Z, 1
            };
        }

        /// <summary>
        /// Set near/far clipping planes and field of view for perspective cameras.
        /// </summary>
        private static void SetClippingPlanesAndFieldOfView(Camera camera, RhinoViewport viewport, UnitSettings units)
        {
            // Zero marks the field of view as not found yet, so each fallback below fills it in
            // order.
            camera.Fov = 0;

            // Get Field of view from viewport lens length
            var focalLength = viewport.Camera35mmLensLength;
            if (focalLength > 0)
            {
                // A 24 mm frame height over the 35 mm-equivalent lens length; a 50 mm lens gives
                // about 27 degrees.
                camera.Fov = CalculateFOV(24, focalLength);
            }

            // Get near and far clipping planes
            if (viewport.GetFrustum(out _, out _, out var nearStart, out var nearEnd, out var near, out var far))
            {
                // Used only when the lens length gave no usable field of view; it uses the
                // near-plane extent against the near distance.
                if (camera.Fov <= 0)
                {
                    camera.Fov = CalculateFOV((nearEnd - nearStart), near);
                }

                // Clip distances are scaled to target units, while the default values below are
                // applied unscaled.
                camera.Near = near * units.ToAlmetiaScale;
                camera.Far = far * units.ToAlmetiaScale;
            }
            else
            {
                // Set Near and Far clipping planes to default in the unlikely case that they can't be extracted
                camera.Near = NearPlane;
                camera.Far = FarPlane;
            }

            // CalculateFOV returns 0 when the result is outside 1 to 170 degrees, which also leads
            // to this default.
            if (camera.Fov <= 0)
            {
                // Set Field of view to default in the unlikely case that it can't be extracted
                camera.Fov = FOV;
            }
        }

        /// <summary>
        /// Set orthographic bounds from viewport frustum.
        /// </summary>
        private static void SetOrthographicBounds(Camera camera, RhinoViewport viewport, UnitSettings units)
        {
            if (viewport.GetFrustum(out var nearLeft, out var nearRight,
                out var nearBottom, out var nearTop, out var near, out var far))
            {
                // The frustum extents are in model units and are scaled so that they match the
                // scaled eye position in the matrix.
                camera.Left = nearLeft * units.ToAlmetiaScale;
                camera.Right = nearRight * units.ToAlmetiaScale;
                camera.Bottom = nearBottom * units.ToAlmetiaScale;
                camera.Top = nearTop * units.ToAlmetiaScale;
                camera.Near = near * units.ToAlmetiaScale;
                camera.Far = far * units.ToAlmetiaScale;

                double width = nearRight - nearLeft;
                double height = nearTop - nearBottom;
                // A zero or negative height falls back to an aspect of 1 instead of dividing by
                // zero.
                camera.Aspect = height > 0 ? width / height : 1.0;
                camera.Zoom = 1.0;
            }
            else
            {
                // Used when the frustum cannot be read; the screen size is then treated as a world
                // extent.
                SetDefaultOrthographicBounds(camera, viewport, units);
            }
        }

        /// <summary>
        /// Set default orthographic bounds based on viewport dimensions.
        /// </summary>
        private static void SetDefaultOrthographicBounds(Camera camera, RhinoViewport viewport, UnitSettings units)
        {
            var screenBounds = viewport.Bounds;
            // The bounds are in pixels, yet they are scaled here as if they were model lengths.
            var nearWidth = screenBounds.Width * units.ToAlmetiaScale;
            var nearHeight = screenBounds.Height * units.ToAlmetiaScale;

            camera.Left = -nearWidth / 2;
            camera.Right = nearWidth / 2;
            camera.Bottom = -nearHeight / 2;
            camera.Top = nearHeight / 2;
            camera.Aspect = nearHeight > 0 ? nearWidth / nearHeight : 1.0;
            camera.Near = NearPlane;
            camera.Far = FarPlane;

            // Get zoom factor based on current target
            if (viewport.GetWorldToScreenScale(viewport.CameraTarget, out var zoomFactor))
            {
                camera.Zoom = zoomFactor * units.ToAlmetiaScale;
            }
            else
            {
                camera.Zoom = 1.0;
            }
        }

        /// <summary>
        /// Get camera target for two-point perspective projection.
        /// </summary>
        private static Point3d GetCameraTargetForTwoPointProjection(RhinoViewport viewport)
        {
            var screenBounds = viewport.Bounds;
            // A 1200x800 viewport gives a centre of (600, 400) in client coordinates.
            var screenCentre = new Point2d(screenBounds.Width / 2.0, screenBounds.Height / 2.0);
            var worldLine = viewport.ClientToWorld(screenCentre);

            if (worldLine.IsValid && viewport.GetCameraFrame(out var plane))
            {
                // Moving the frame to the target gives a plane through the target facing the
                // camera, which the centre ray is intersected with.
                plane.Origin = viewport.CameraTarget;
                if (Intersection.LinePlane(worldLine, plane, out var rayParameter))
                {
                    return worldLine.PointAt(rayParameter);
                }
            }

            // Used when the ray is invalid, there is no frame, or the ray is parallel to the
            // plane.
            return viewport.CameraTarget;
        }
        #endregion

        private static double CalculateFOV(double height, double width)
        {
            // Full angle from half the extent over the distance; an extent of 24 and a distance of
            // 50 give about 27 degrees.
            var fieldOfView = 2 * Math.Atan(height / (2 * width)) * 180 / Math.PI;

            // Results outside 1 to 170 degrees return 0, which callers treat as not found; a zero
            // distance gives 180 and is rejected.
            return fieldOfView >= 1 && fieldOfView <= 170 ? fieldOfView : 0.0;
        }
    }
}
