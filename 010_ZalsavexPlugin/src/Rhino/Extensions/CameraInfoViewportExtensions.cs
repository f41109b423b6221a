using Almetia.Core.Model;
using Almetia.Core.Model.Geometry;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Core.Validation;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Zalsavex.Plugin.Rhino.Extensions;

/// <summary>
/// Provides extension methods to extract camera-related information from a Rhino <see cref="RhinoViewport"/>.
/// </summary>
internal static class CameraInfoViewportExtensions
{
    /// <summary>
    /// Projection type strings are written as-is into the Almetia camera, so the receiving side must
    /// recognise exactly these values.
    /// </summary>
    private const string PerspectiveProjectionType = "perspective";
    private const string OrthographicProjectionType = "ortho";
    /// <summary>
    /// Fallback clipping distances used only when the viewport frustum can't be read; they are not
    /// rescaled by the unit settings.
    /// </summary>
    private const double NearPlane = 0.1;
    private const double FarPlane = 50000.0;
    /// <summary>
    /// Fallback vertical field of view in degrees, used when neither the lens length nor the
    /// frustum gives a value between 1 and 170.
    /// </summary>
    private const double FOV = 60;

    /// <summary>
    /// Extracts comprehensive camera information from a Rhino viewport and converts it to the Almetia <see cref="Camera"/>
    /// model.
    /// </summary>
    /// <remarks>
    /// <para>Returns <see langword="null"/> and logs a warning if an error occurs during conversion, allowing the caller to continue processing.</para>
    /// <para>For perspective projections: extracts FOV, near/far planes, and transformation matrix.</para>
    /// <para>For orthographic projections: extracts view bounds, zoom level, aspect ratio, and transformation matrix.</para>
    /// </remarks>
    /// <param name="viewport">The Rhino viewport to extract camera information from.</param>
    /// <param name="origin">The Almetia scene origin point in Almetia units.</param>
    /// <param name="units">The unit settings for coordinate conversion.</param>
    /// <returns>An <see cref="Camera"/> instance containing the complete camera state, or <see langword="null"/> if extraction failed.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="viewport"/> is <see langword="null"/>.</exception>
    public static Camera? GetCameraInformation(this RhinoViewport viewport, Almetia.Core.Model.Geometry.Point origin,UnitSettings units,ILogger? logger = null)
    {
        viewport.ThrowIfNull(nameof(viewport));

        try
        {
            // Any exception from either builder is caught below, so callers get null rather than a
            // throw for a bad viewport.
            return viewport.IsPerspectiveProjection
                ? SetPerspectiveCameraInformation(viewport, origin, units, logger)
                : SetOrthographicCameraInformation(viewport, origin, units, logger);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Failed to extract camera information from viewport.");
            return null;
        }
    }

    /// <summary>
    /// Gets the camera target point from the viewport, adjusted for two-point perspective projections.
    /// </summary>
    /// <param name="viewport">The Rhino viewport.</param>
    /// <param name="origin">The Almetia scene origin point in Almetia units.</param>
    /// <param name="units">The unit settings for coordinate conversion.</param>
    /// <returns>The camera target point.</returns>
    public static Almetia.Core.Model.Geometry.Point GetCameraTarget(this RhinoViewport viewport, Almetia.Core.Model.Geometry.Point origin, UnitSettings units)
    {
        viewport.ThrowIfNull(nameof(viewport));

        // In two-point perspective the camera target may not lie on the view centre line, so it is
        // recomputed from the screen centre.
        Point3d cameraTarget = viewport.IsTwoPointPerspectiveProjection
            ? GetCameraTargetForTwoPointProjection(viewport)
            : viewport.CameraTarget;
        DomainPoint3D domainTarget = cameraTarget.ToScaledDomainPoint(units);
        Almetia.Core.Model.Geometry.Point almetiaTarget = PointConverter.ToAlmetia(domainTarget, units.TargetUnit);

        // The target is stored relative to the scene origin, e.g. target (12, 5, 0) with origin
        // (10, 0, 0) gives (2, 5, 0).
        return new Almetia.Core.Model.Geometry.Point
        {
            X = almetiaTarget.X - origin.X,
            Y = almetiaTarget.Y - origin.Y,
            Z = almetiaTarget.Z - origin.Z,
            Unit = UnitConverter.ToAlmetia(units.TargetUnit)
        };
    }

    /// <summary>
    /// Writes camera and target onto the comment only when extraction succeeds; on failure the
    /// comment keeps its previous camera values and a warning is logged.
    /// </summary>
    public static void CaptureCommentCameraInformation(this RhinoViewport viewport, DomainPoint3D target, AlmetiaComment almetiaComment, UnitSettings units, ILogger logger)
    {
        // The comment target becomes the origin, so the camera eye and target end up relative to
        // the comment's own position.
        Almetia.Core.Model.Geometry.Point almetiaTarget = PointConverter.ToAlmetia(target, units.TargetUnit);

        Camera? camera = viewport.GetCameraInformation(almetiaTarget, units, logger);
        if (camera is not null)
        {
            almetiaComment.Camera = camera;
            almetiaComment.CameraTarget = viewport.GetCameraTarget(almetiaTarget, units);
            logger.LogDebug("Camera information captured for comment {CommentId}.", almetiaComment.ObjectId);
        }
        else
        {
            logger.LogWarning("Failed to capture camera information for comment {CommentId}.", almetiaComment.ObjectId);
        }
    }

    /// <summary>
    /// Domain variant: stores only the camera target and its unit; the camera itself is used only
    /// to check that extraction succeeded.
    /// </summary>
    public static void CaptureCommentCameraInformation(this RhinoViewport viewport, DomainPoint3D target, DomainComment comment, UnitSettings units, ILogger logger)
    {
        var almetiaTarget = PointConverter.ToAlmetia(target, units.TargetUnit);

        Camera? camera = viewport.GetCameraInformation(almetiaTarget, units, logger);
        if (camera is not null)
        {
            var almetiaCameraTarget = viewport.GetCameraTarget(almetiaTarget, units);
            comment.CameraTarget = PointConverter.ToDomain(almetiaCameraTarget);
            comment.CameraTargetUnit = units.TargetUnit;

            logger.LogDebug("Camera information captured for comment {CommentId}.", comment.ObjectId);
        }
        else
        {
            logger.LogWarning("Failed to capture camera information for comment {CommentId}.", comment.ObjectId);
        }
    }

    /// <summary>
    /// Sets camera information for a perspective projection.
    /// </summary>
    private static Camera SetPerspectiveCameraInformation(RhinoViewport viewport, Almetia.Core.Model.Geometry.Point origin, UnitSettings units, ILogger? logger)
    {
        try
        {
            var camera = new Camera
            {
                ProjectionType = PerspectiveProjectionType,
                TransformationMatrix = CreatePerspectiveTransformationMatrix(viewport, origin, units),
                Zoom = 1.0
            };

            SetClippingPlanesAndFieldOfView(camera, viewport, units);

            logger?.LogDebug("Perspective camera set: FOV={Fov}, Aspect={Aspect}.", camera.Fov, camera.Aspect);
            return camera;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Failed to set perspective camera information.");
            // Rethrown so that GetCameraInformation logs again and turns the failure into a null
            // result.
            throw;
        }
    }

    /// <summary>
    /// Sets camera information for an orthographic projection.
    /// </summary>
    private static Camera SetOrthographicCameraInformation(RhinoViewport viewport, Almetia.Core.Model.Geometry.Point origin, UnitSettings units, ILogger? logger)
    {
        try
        {
            var camera = new Camera
            {
                ProjectionType = OrthographicProjectionType,
                TransformationMatrix = CreateOrthographicTransformationMatrix(viewport, origin, units)
            };

            SetOrthographicBounds(camera, viewport, units);

            logger?.LogDebug("Orthographic camera set: Dimensions={Width}x{Height}, Zoom={Zoom}.",
                Math.Abs(camera.Right - camera.Left), Math.Abs(camera.Top - camera.Bottom), camera.Zoom);
            return camera;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Failed to set orthographic camera information.");
            throw;
        }
    }

    /// <summary>
    /// Creates the transformation matrix for a perspective projection.
    /// </summary>
    private static List<double> CreatePerspectiveTransformationMatrix(RhinoViewport viewport, Almetia.Core.Model.Geometry.Point origin, UnitSettings units)
    {
        Point3d eye = viewport.CameraLocation;
        Vector3d direction = viewport.CameraDirection;
        Vector3d up = viewport.CameraUp;
        // Right vector = direction × up; the second cross product re-orthogonalises up against the
        // view direction, because CameraUp need not be exactly perpendicular to it.
        Vector3d xAxis = Vector3d.CrossProduct(direction, up);
        Vector3d yAxis = Vector3d.CrossProduct(xAxis, direction);
        xAxis.Unitize();
        yAxis.Unitize();
        direction.Unitize();

        return ConstructTransformationMatrix(xAxis, yAxis, direction, eye, origin, units);
    }

    /// <summary>
    /// Creates the transformation matrix for an orthographic projection.
    /// </summary>
    private static List<double> CreateOrthographicTransformationMatrix(RhinoViewport viewport, Almetia.Core.Model.Geometry.Point origin, UnitSettings units)
    {
        if (viewport.GetCameraFrame(out Plane plane))
        {
            return ConstructTransformationMatrix(plane.XAxis, plane.YAxis, -plane.ZAxis, plane.Origin, origin, units);
        }

        throw new InvalidOperationException("Can't get camera frame");
    }

    /// <summary>
    /// Builds a row-major 4x4 matrix with the translation in the last row. The Z axis is negated so
    /// the camera looks down its local -Z, and the eye is made relative to origin in target units.
    /// </summary>
    private static List<double> ConstructTransformationMatrix(Vector3d xAxis, Vector3d yAxis, Vector3d zAxis, Point3d eye, Almetia.Core.Model.Geometry.Point origin, UnitSettings units)
    {
        DomainPoint3D domainEye = eye.ToScaledDomainPoint(units);
        Almetia.Core.Model.Geometry.Point almetiaEye = PointConverter.ToAlmetia(domainEye, units.TargetUnit);

        return new List<double>
        {
            xAxis.X, xAxis.Y, xAxis.Z, 0,
            yAxis.X, yAxis.Y, yAxis.Z, 0,
            -zAxis.X, -zAxis.Y, -zAxis.Z, 0,
            almetiaEye.X - origin.X, almetiaEye.Y - origin.Y, almetiaEye.Z - origin.Z, 1.0
        };
    }

    /// <summary>
    /// Sets clipping planes and field of view for perspective projection.
    /// </summary>
    private static void SetClippingPlanesAndFieldOfView(Camera camera, RhinoViewport viewport, UnitSettings units)
    {
        // Zero marks the field of view as not yet found, so each later source is tried in turn.
        camera.Fov = 0;

        // Calculate FOV from 35mm lens length if available
        double lensLength = viewport.Camera35mmLensLength;
        if (lensLength > 0)
        {
            // Uses the 24 mm height of 35 mm film, so a 50 mm lens gives 2·atan(24/100) ≈ 27°.
            const double filmSensor35mmDimension = 24.0;
            camera.Fov = CalculateFOV(filmSensor35mmDimension, lensLength);
        }

        // Get clipping planes from viewport
        if (viewport.GetFrustum(out _, out _, out double frustumBottom, out double frustumTop, out double frustumNear, out double frustumFar))
        {
            if (camera.Fov <= 0)
            {
                double height = frustumTop - frustumBottom;
                // Frustum top and bottom are measured at the near plane, so their span over the
                // near distance gives the vertical angle.
                camera.Fov = CalculateFOV(height, frustumNear);
            }

            // Frustum distances are in Rhino model units and are scaled to Almetia units.
            camera.Near = frustumNear * units.ToAlmetiaScale;
            camera.Far = frustumFar * units.ToAlmetiaScale;
        }
        else
        {
            camera.Near = NearPlane;
            camera.Far = FarPlane;
        }

        if (camera.Fov <= 0)
        {
            camera.Fov = FOV;
        }
    }

    /// <summary>
    /// Sets orthographic bounds and zoom for orthographic projection.
    /// </summary>
    private static void SetOrthographicBounds(Camera camera, RhinoViewport viewport, UnitSettings units)
    {
        if (viewport.GetFrustum(out double frustumLeft, out double frustumRight, out double frustumBottom, out double frustumTop, out double frustumNear, out double frustumFar))
        {
            camera.Left = frustumLeft * units.ToAlmetiaScale;
            camera.Right = frustumRight * units.ToAlmetiaScale;
            camera.Bottom = frustumBottom * units.ToAlmetiaScale;
            camera.Top = frustumTop * units.ToAlmetiaScale;
            camera.Near = frustumNear * units.ToAlmetiaScale;
            camera.Far = frustumFar * units.ToAlmetiaScale;

            double width = frustumRight - frustumLeft;
            double height = frustumTop - frustumBottom;
            // A zero or negative height falls back to a 1.0 aspect ratio to avoid dividing by
            // zero.
            camera.Aspect = height > 0 ? width / height : 1.0;
            camera.Zoom = 1.0;
        }
        else
        {
            SetDefaultOrthographicBounds(camera, viewport, units);
        }
    }

    /// <summary>
    /// Sets default orthographic bounds from viewport bounds.
    /// </summary>
    private static void SetDefaultOrthographicBounds(Camera camera, RhinoViewport viewport, UnitSettings units)
    {
        var bounds = viewport.Bounds;
        // Viewport bounds are in screen pixels, yet they are scaled like model lengths here.
        double width = bounds.Width * units.ToAlmetiaScale;
        double height = bounds.Height * units.ToAlmetiaScale;

        camera.Left = -width / 2;
        camera.Right = width / 2;
        camera.Bottom = -height / 2;
        camera.Top = height / 2;
        camera.Aspect = height > 0 ? width / height : 1.0;
        camera.Near = NearPlane;
        camera.Far = FarPlane;

        // Zoom is the world-to-screen scale at the camera target when it is available, otherwise
        // 1.0.
        camera.Zoom = viewport.GetWorldToScreenScale(viewport.CameraTarget, out double scale) ? scale * units.ToAlmetiaScale : 1.0;
    }

    /// <summary>
    /// Calculates the camera target for two-point perspective projection using line-plane intersection.
    /// </summary>
    private static Point3d GetCameraTargetForTwoPointProjection(RhinoViewport viewport)
    {
        var bounds = viewport.Bounds;
        // The centre of the client area in pixels, e.g. (400, 300) for an 800x600 viewport.
        var centerPoint = new Point2d(bounds.Width / 2.0, bounds.Height / 2.0);
        Line centerLine = viewport.ClientToWorld(centerPoint);

        if (centerLine.IsValid && viewport.GetCameraFrame(out Plane cameraFrame))
        {
            // Moving the camera frame plane to pass through the target lets the centre ray hit it
            // at the target's depth.
            cameraFrame.Origin = viewport.CameraTarget;
            if (Intersection.LinePlane(centerLine, cameraFrame, out double parameter))
                return centerLine.PointAt(parameter);
        }

        // If the centre ray is invalid, the frame is unavailable, or the ray is parallel to the
        // plane, the unadjusted target is used.
        return viewport.CameraTarget;
    }

    /// <summary>
    /// Calculates the field of view angle from a dimension and distance.
    /// </summary>
    /// <param name="height">The height (or width) dimension.</param>
    /// <param name="width">The width (or distance) dimension.</param>
    /// <returns>The FOV in degrees, or 0 if the calculated value is out of the valid range (1-170 degrees).</returns>
    private static double CalculateFOV(double height, double width)
    {
        // Gives the full angle 2·atan(h/2d) in degrees; a negative or very wide result returns 0,
        // which tells callers to try the next fallback.
        double fov = 2.0f * Math.Atan(height / (2.0f * width)) * 180.0f / Math.PI;
        return fov >= 1.0f && fov <= 170.0f ? fov : 0.0;
    }
}
