/*
 * Builds exportable camera data for comments placed in Revit views and writes it onto
 * DomainComment objects. 3-D views go through Create3DCamera and the private GetCameraTarget,
 * which express the camera position and target relative to the comment origin, scaled by
 * units.ToAlmetiaScale. 2-D plan views go through Create2DTopViewCamera, which works in sheet
 * coordinates and looks straight down. Both paths fill a DomainCamera with a 16-value matrix,
 * projection bounds or a field of view, and fixed clipping planes.
 * CopyCapturedCameraStateToDomainComment then copies those fields onto the comment. The public
 * wrappers log failures and return null instead of throwing.
 */
using System;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Models.Sheets;

namespace Zalsavex.Plugin.Revit.Extensions
{
    /// <summary>
    /// Extracts camera data from Revit views for export
    /// </summary>
    internal static class CameraInfoViewExtensions
    {
        /// <summary>
        /// Projection-type strings are written to DomainCamera.ProjectionType. The constants below
        /// are the fixed near and far planes, the perspective field of view in degrees, and the Z
        /// height of the 2-D top camera.
        /// </summary>
        private const string PerspectiveProjectionType = "perspective";
        private const string OrthographicProjectionType = "ortho";
        private const double NearPlane = 0.1;
        private const double FarPlane = 50000;
        private const double Fov = 60.0;
        private const double Origin2DElevation = 1.0;

        /// <summary>
        /// Extracts camera information from any view type.
        /// </summary>
        public static DomainCamera GetCameraInformation(
            this View view,
            XYZ commentOrigin,
            Core.UnitSettings units,
            ILogger logger)
        {
            view.ThrowIfNull(nameof(view));
            commentOrigin.ThrowIfNull(nameof(commentOrigin));

            // Any exception from the view or UI calls becomes a logged warning and a null camera;
            // logger itself may be null.
            try
            {
                return view.Create3DCamera(commentOrigin, units);
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Failed to extract camera information for view {ViewName} (ID: {ViewId}).", view.Name, view.Id);
                return null;
            }
        }

        /// <summary>
        /// Extracts camera target from any view type.
        /// </summary>
        public static DomainPoint3D? GetCameraTarget(
            this View view,
            XYZ commentOrigin,
            Core.UnitSettings units,
            ILogger logger)
        {
            view.ThrowIfNull(nameof(view));
            commentOrigin.ThrowIfNull(nameof(commentOrigin));

            try
            {
                // This resolves to the private three-argument overload, not to this method.
                return view.GetCameraTarget(commentOrigin, units);
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Failed to extract camera target for view {ViewName} (ID: {ViewId}).", view.Name, view.Id);
                return null;
            }
        }

        /// <summary>
        /// Populates camera fields on <paramref name="comment"/> from a 2-D plan view.
        /// </summary>
        public static void Capture2DCommentCameraInformation(
            this View view,
            XYZ commentOrigin,
            DomainComment comment,
            SheetAsset sheet,
            Core.UnitSettings units,
            ILogger logger)
        {
            // The comment origin is mapped into sheet space first, because the 2-D camera is built
            // entirely in sheet coordinates.
            var commentOriginOnSheetXY = commentOrigin.ToDomainSheetPoint(view, sheet);
            var camera = view.Create2DTopViewCamera(commentOriginOnSheetXY, sheet);

            if (camera != null)
            {
                // The matrix is copied so the comment does not share the array with the camera
                // object.
                comment.CameraTransformationMatrix = CloneCameraMatrix(camera.TransformationMatrix);
                // Indices 12 and 13 hold the camera origin's X and Y (see SetMatrix), so the 2-D
                // target lies straight below the camera at Z 0.
                comment.CameraTarget = new DomainPoint3D(camera.TransformationMatrix[12], camera.TransformationMatrix[13], 0.0);
                comment.CameraTargetUnit = units.TargetUnit;
                CopyCapturedCameraStateToDomainComment(comment, camera);
                logger?.LogDebug("Camera information captured for comment {CommentId}.", comment.ObjectId);
            }
            else
            {
                logger?.LogWarning("Failed to capture camera information for comment {CommentId}.", comment.ObjectId);
            }
        }

        /// <summary>
        /// Populates camera fields on <paramref name="comment"/> from a 3-D view.
        /// </summary>
        public static void Capture3DCommentCameraInformation(
            this View view,
            XYZ commentOrigin,
            DomainComment comment,
            Core.UnitSettings units,
            ILogger logger)
        {
            // A null camera, from any failure inside Create3DCamera, leaves all of the comment's
            // camera fields untouched.
            var camera = view.GetCameraInformation(commentOrigin, units, logger);
            if (camera != null)
            {
                comment.CameraTransformationMatrix = CloneCameraMatrix(camera.TransformationMatrix);
                // This can return null even when a matrix was captured, which leaves CameraTarget
                // empty.
                comment.CameraTarget = view.GetCameraTarget(commentOrigin, units, logger);
                comment.CameraTargetUnit = units.TargetUnit;
                CopyCapturedCameraStateToDomainComment(comment, camera);
                logger?.LogDebug("Camera information captured for comment {CommentId}.", comment.ObjectId);
            }
            else
            {
                logger?.LogWarning("Failed to capture camera information for comment {CommentId}.", comment.ObjectId);
            }
        }

        private static void CopyCapturedCameraStateToDomainComment(DomainComment comment, DomainCamera camera)
        {
            // An empty projection type is stored as null rather than as an empty string.
            comment.CameraProjectionType = string.IsNullOrEmpty(camera.ProjectionType) ? null : camera.ProjectionType;
            comment.CameraFieldOfViewDegrees = camera.Fov;
            comment.CameraZoom = camera.Zoom;
            comment.CameraAspect = camera.Aspect;
            comment.CameraNear = camera.Near;
            comment.CameraFar = camera.Far;
            comment.CameraLeft = camera.Left;
            comment.CameraRight = camera.Right;
            comment.CameraBottom = camera.Bottom;
            comment.CameraTop = camera.Top;
        }

        private static double[] CloneCameraMatrix(double[] matrix)
        {
            return matrix == null ? null : (double[])matrix.Clone();
        }

        private static DomainCamera Create3DCamera(this View view, XYZ commentOrigin, Core.UnitSettings units)
        {
            var isPerspective = view.IsPerspective3D();
            var camera = new DomainCamera
            {
                ProjectionType = isPerspective ? PerspectiveProjectionType : OrthographicProjectionType,
                Zoom = 1.0
            };

            // Perspective cameras use the view's eye position. Orthographic ones use the midpoint
            // of the UI view's two zoom corners.
            var cameraOrigin = view.Origin;
            if (!isPerspective)
            {
                var uiView = view.GetUIView();
                var corners = uiView.GetZoomCorners();
                cameraOrigin = corners[1].Add(corners[0]).Divide(2);
            }

            // The position becomes relative to the comment origin before scaling. For example,
            // origin (10,0,5), comment (4,0,5) and scale 2 give (12,0,0).
            var originWithCommentOffsetApplied = (cameraOrigin - commentOrigin).Multiply(units.ToAlmetiaScale);

            var (rightDirection, upDirection, forwardDirection) = view.GetCameraDirections();

            camera.SetMatrix(
                rightDirection,
                upDirection,
                forwardDirection,
                originWithCommentOffsetApplied
            );

            if (isPerspective)
            {
                camera.Fov = Fov;

                // The aspect comes from the view outline's U and V extents; SetAspect falls back
                // to 1.0 for a non-positive height.
                var bbox = view.Outline;
                var width = (bbox.Max.U - bbox.Min.U);
                var height = (bbox.Max.V - bbox.Min.V);
                camera.SetAspect(width, height);
            }
            else
            {
                camera.SetOrthographicBounds(view, units);
            }

            camera.SetClippingPlanes();

            return camera;
        }

        private static DomainCamera Create2DTopViewCamera(this View view, DomainPoint3D commentOrigin, SheetAsset sheet)
        {
            var camera = new DomainCamera
            {
                ProjectionType = OrthographicProjectionType,
                Zoom = 1.0
            };

            var uiView = view.GetUIView();
            var corners = uiView.GetZoomCorners();

            var upperLeft = corners[1].ToDomainSheetPoint(view, sheet);
            var lowerRight = corners[0].ToDomainSheetPoint(view, sheet);

            // This is the centre of the zoom rectangle in sheet space, relative to the comment. Z
            // is the fixed elevation, which places the camera above the sheet plane.
            var originUsedForLocation = new Autodesk.Revit.DB.XYZ(
                (upperLeft.X + lowerRight.X) / 2 - commentOrigin.X,
                (upperLeft.Y + lowerRight.Y) / 2 - commentOrigin.Y,
                Origin2DElevation
            );

            // A fixed top-down basis: X points right, Y points up, and the camera looks along -Z.
            camera.SetMatrix(
                right: Autodesk.Revit.DB.XYZ.BasisX,
                up: Autodesk.Revit.DB.XYZ.BasisY,
                forward: -Autodesk.Revit.DB.XYZ.BasisZ,
                origin: originUsedForLocation
            );

            // Example: corners mapping to (0,10) and (20,0), with the comment at (5,5), give
            // origin (5,0,1), width 20 and height 10. The bounds are then ±10 by ±5 and the aspect
            // is 2.
            var width = Math.Abs(upperLeft.X - lowerRight.X);
            var height = Math.Abs(upperLeft.Y - lowerRight.Y);

            camera.SetOrthographicBounds(width, height);
            camera.SetClippingPlanes();

            return camera;
        }

        private static DomainPoint3D ToDomainSheetPoint(this Autodesk.Revit.DB.XYZ xyz, View view, SheetAsset sheet)
        {
            // 2-D views map straight into sheet space. Other views first pass through the sheet's
            // model-to-projection transform.
            return view.Is2D()
                ? xyz.ToDomainSheetPoint(sheet.Size, sheet.ViewOutline)
                : xyz.ToDomainSheetPoint(
                    sheet.Size,
                    sheet.ViewOutline,
                    sheet.ModelToProjectionTransform
                );
        }

        /// <summary>
        /// Measures the zoom rectangle along the camera's right and up axes, so a rotated view
        /// still gets its true width and height. Example: a corner diagonal of (10,4,0) with right
        /// along X and up along Y gives width 10 and height 4 before scaling. If any call throws,
        /// the view outline's U and V extents are used instead.
        /// </summary>
        private static void SetOrthographicBounds(this DomainCamera camera, View view, Core.UnitSettings units)
        {
            double width, height;
            try
            {
                var uiView = view.GetUIView();
                var corners = uiView.GetZoomCorners();
                var cornerDifference = corners[1] - corners[0];

                var (cameraRightDirection, cameraUpDirection, _) = view.GetCameraDirections();

                width = Math.Abs(cornerDifference.DotProduct(cameraRightDirection)) * units.ToAlmetiaScale;
                height = Math.Abs(cornerDifference.DotProduct(cameraUpDirection)) * units.ToAlmetiaScale;
            }
            catch
            {
                var bbox = view.Outline;
                width = (bbox.Max.U - bbox.Min.U) * units.ToAlmetiaScale;
                height = (bbox.Max.V - bbox.Min.V) * units.ToAlmetiaScale;
            }

            camera.SetOrthographicBounds(width, height);
        }

        /// <summary>
        /// Centres the bounds on the camera axis, so width 20 gives Left -10 and Right 10. Unlike
        /// the view-based overload, this one applies no unit scaling and uses the sizes as given.
        /// </summary>
        private static void SetOrthographicBounds(this DomainCamera camera, double width, double height)
        {
            camera.Left = -width / 2.0;
            camera.Right = width / 2.0;
            camera.Bottom = -height / 2.0;
            camera.Top = height / 2.0;
            camera.SetAspect(width, height);
        }

        private static void SetClippingPlanes(this DomainCamera camera)
        {
            camera.Near = NearPlane;
            camera.Far = FarPlane;
        }

        private static void SetAspect(this DomainCamera camera, double width, double height)
        {
            // Guards against a zero or negative height: 20 by 10 gives 2.0, while 20 by 0 gives
            // 1.0.
            camera.Aspect = height > 0
                ? width / height
                : 1.0;
        }

        /// <summary>
        /// Four rows of four values: right, up and forward with W 0, then the origin with W 1. This
        /// puts the translation at indices 12 to 14.
        /// </summary>
        private static void SetMatrix(this DomainCamera camera, XYZ right, XYZ up, XYZ forward, XYZ origin)
        {
            camera.TransformationMatrix = new[]
            {
                right.X, right.Y, right.Z, 0.0,
                up.X, up.Y, up.Z, 0.0,
                forward.X, forward.Y, forward.Z, 0.0,
                origin.X, origin.Y, origin.Z, 1.0
            };
        }

        private static DomainPoint3D GetCameraTarget(this View view, XYZ commentOrigin, Core.UnitSettings units)
        {
            // The negated, normalized ViewDirection serves as the forward ray. The origin is
            // chosen the same way as in Create3DCamera.
            var viewDir = -(view.ViewDirection.Normalize());
            var origin = view.Origin;
            if (!view.IsPerspective3D())
            {
                var uiView = view.GetUIView();
                var corners = uiView.GetZoomCorners();
                origin = corners[1].Add(corners[0]).Divide(2);
            }

            // Prefer the plane through the zoom corners.
            var target = view.TryGetTargetFromZoomCornersPlane(origin, viewDir);

            // Fallback: a point along the forward direction, always ahead of the camera.
            if (target == null)
            {
                target = CameraTargetFallbackHelper.ComputeAlongForward(origin, commentOrigin, viewDir);
            }

            // The target is returned relative to the comment origin and scaled the same way as the
            // camera position.
            return (target - commentOrigin).ToDomainPoint(units.ToAlmetiaScale);
        }

        /// <summary>
        /// Intersects the ray origin + viewDir·t with the plane through the first zoom corner,
        /// whose normal is the negated view direction. Example: origin (0,0,10), forward (0,0,-1)
        /// and corner (3,4,0) give t = 10 and target (0,0,0). Returns null when t is not positive
        /// or when any call throws, so the caller falls back to the forward-ray point.
        /// </summary>
        private static XYZ TryGetTargetFromZoomCornersPlane(this View view, XYZ origin, XYZ viewDir)
        {
            try
            {
                var uiView = view.GetUIView();
                var corners = uiView.GetZoomCorners();
                var p0 = corners[0];
                var viewDirection = -(view.ViewDirection.Normalize());
                var wo = p0 - origin;
                var denom = viewDir.DotProduct(viewDirection);
                if (Math.Abs(denom) < 1e-6)
                {
                    // If ray parallel to plane, fall back to center of corners
                    return ((corners[0] + corners[1]) / 2.0);
                }
                var t = wo.DotProduct(viewDirection) / denom;
                if (t > 0)
                {
                    return origin + viewDir * t;
                }
            }
            catch { }
            return null;
        }
    }
}
