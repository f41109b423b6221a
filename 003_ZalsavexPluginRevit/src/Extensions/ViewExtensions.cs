using Almetia.Core.Model.Geometry;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using Rectangle = System.Drawing.Rectangle;

using Size = System.Drawing.Size;

namespace Zalsavex.Plugin.Revit.Extensions
{
    /// <summary>
    /// View extensions to work with screen coordinates.
    /// </summary>
    internal static class ViewExtensions
    {
	    private const int ImageExportZoom = 100;

        /// <summary>
        /// Hot zone for comment icon editor.
        /// </summary>
        private const double CommentIconEditorHotZoneFraction = 0.5;

        /// <summary>
        /// Gets UIView for given View.
        /// </summary>
        /// <param name="view">Revit Plugin's View.</param>
        /// <returns>UI View.</returns>
        /// <exception cref="ArgumentNullException">View is null.</exception>
        /// <exception cref="InvalidOperationException">Failed to find UI View for given View.</exception>
        public static UIView GetUIView(this View view)
        {
            view.ThrowIfNull(nameof(view));

            // GetOpenUIViews only lists views that are open in the UI, so a view that is closed
            // makes this throw.
            using var uiDoc = new UIDocument(view.Document);
		    var uiView = uiDoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == view.Id)
                             ?? throw new InvalidOperationException($"Can't find UIView for view with id {view.Id}");

            return uiView;
        }

        /// <summary>
        /// Creates thumbnail image for given view.
        /// </summary>
        /// <param name="view">Revit Plugin's View.</param>
        /// <param name="tempFolder">Path to the temporary folder where the thumbnail image is created.</param>
        /// <param name="logger">Plugin logger.</param>
        /// <returns>Thumbnail image for given view.</returns>
        /// <exception cref="ArgumentNullException">View is null. OR Temporary folder path is null or empty.</exception>
        /// <exception cref="DirectoryNotFoundException">Temporary folder not found.</exception>
        public static Bitmap ToThumbnail(this View view, string tempFolder, ILogger? logger)
        {
            view.ThrowIfNull(nameof(view));
            tempFolder.ThrowIfNullOrWhiteSpace(nameof(tempFolder));

            if (!Directory.Exists(tempFolder))
            {
                throw new DirectoryNotFoundException("Temporary folder not found.");
            }

            try
            {
                // A GUID name lets the exported file be found by name afterwards without clashing
                // with other files in the folder.
                string imageName = Guid.NewGuid().ToString();

                // The image is fitted to 512 pixels horizontally, so the thumbnail width is fixed
                // and the height follows the view's aspect.
                var exportOptions = GetExportOptions(view, tempFolder, imageName, FitDirectionType.Horizontal, 512);

                return ExportToBitmap(view.Document, view, tempFolder, imageName, exportOptions, logger);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to create thumbnail for a view.");
                throw;
            }
        }

        /// <summary>
        /// Exports image bytes for the provided view.
        /// </summary>
        /// <param name="view">Revit View.</param>
        /// <param name="tempFolder">Path to the temporary folder where image will be created.</param>
        /// <param name="imageResolution">Image resolution.</param>
        /// <param name="logger">Plugin logger.</param>
        /// <param name="size">Image size in pixels.</param>
        /// <returns>PNG image bytes.</returns>
        /// <exception cref="ArgumentNullException">View is null. OR Temporary folder path is null or empty.</exception>
        /// <exception cref="DirectoryNotFoundException">Temporary folder not found.</exception>
        /// <exception cref="FileNotFoundException">Failed to get created image.</exception>
        public static byte[] ToPngImageBytes(this View view, string tempFolder, SheetResolution imageResolution, ILogger? logger, out Size size)
        {
            view.ThrowIfNull(nameof(view));
            tempFolder.ThrowIfNullOrWhiteSpace(nameof(tempFolder));

            if (!Directory.Exists(tempFolder))
            {
                throw new DirectoryNotFoundException("Temporary folder not found.");
            }

            try
            {
                string imageName = Guid.NewGuid().ToString();

                // A fixed zoom of 100 exports at the view's own scale and the requested DPI,
                // rather than fitting to a pixel size.
                var exportOptions = GetExportOptions(view, tempFolder, imageName, ImageExportZoom, imageResolution);

                return ExportPng(view, tempFolder, imageName, exportOptions, logger, out size);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to export image for a view.");
                throw;
            }
        }

        /// <summary>
        /// Checks if Revit zoom corners are invalid or not set.
        /// </summary>
        /// <param name="uiView">Revit Plugin's UIView.</param>
        /// <returns>True if zoom corners are invalid or not set.</returns>
        /// <exception cref="ArgumentNullException">UIView is null.</exception>
        public static bool HasInvalidZoomCorners(this UIView uiView)
        {
            uiView.ThrowIfNull(nameof(uiView));

            IList<XYZ> zoomCorners = uiView.GetZoomCorners();

            // Revit reports both zoom corners at the origin when the view has no valid zoom state,
            // so only an exact all-zero pair counts as invalid.
            return zoomCorners[0].X.IsEqualTo(0) && zoomCorners[0].Y.IsEqualTo(0) && zoomCorners[0].Z.IsEqualTo(0) &&
                   zoomCorners[1].X.IsEqualTo(0) && zoomCorners[1].Y.IsEqualTo(0) && zoomCorners[1].Z.IsEqualTo(0);
        }

        /// <summary>
        /// Checks if Revit View is not 3D.
        /// </summary>
        /// <param name="view">Revit Plugin's View.</param>
        /// <returns>True if View is not 3D.</returns>
        public static bool IsNot3D(this View view)
        {
            return !(view.ViewType == ViewType.ThreeD);
        }

        /// <summary>
        /// Checks if Revit View is 2D.
        /// </summary>
        /// <param name="view">Revit Plugin's View.</param>
        /// <returns>True if View is 2D.</returns>
        public static bool Is2D(this View view)
        {
            return view is ViewSheet or ViewDrafting;
        }

        /// <summary>
        /// Checks if the view is a perspective-mode 3D view.
        /// </summary>
        /// <param name="view">Revit Plugin's View.</param>
        /// <returns>True if View is a perspective 3D view.</returns>
        public static bool IsPerspective3D(this View view)
        {
            return view is View3D view3D && view3D.IsPerspective;
        }

        /// <summary>
        /// Gets the ALMETIA scale for a Revit view.
        /// </summary>
        /// <param name="view">Revit view.</param>
        /// <param name="logger">Plugin logger.</param>
        /// <returns>ALMETIA scale instance or null if scale can't be found.</returns>
        public static Scale? GetAlmetiaScale(this View view, ILogger? logger)
        {
            view.ThrowIfNull(nameof(view));

            int scaleFactor = view.Scale;
            // A non-positive scale means the view has no usable scale, so null is returned instead
            // of a Scale.
            if (scaleFactor <= 0)
            {
                return null;
            }

            string? scaleString = null;

            // The scale string parameter is tried first, then the detail-level scale. If both are
            // missing, a Scale is still returned, with a null ScaleString.
            if (view.TryGetParameter(BuiltInParameter.VIEW_SCALE_STRING, out Parameter? scaleStringParam) && scaleStringParam!.HasValue)
            {
                scaleString = scaleStringParam.AsValueString();
            }
            else if (view.TryGetParameter(BuiltInParameter.VIEW_DETAIL_LEVEL_ACTUAL_SCALE, out Parameter? detailScaleParam) && detailScaleParam!.HasValue)
            {
                scaleString = detailScaleParam.AsValueString();
            }
            else
            {
                logger?.LogError("Parameter with scale string can't be found for view {ViewId} {ViewName}", view.Id, view.Name);
            }

            return new Scale
            {
                Factor = scaleFactor,
                ScaleString = scaleString
            };
        }

        /// <summary>
        /// Tries to find the closest element point in a 3D view to the specified view plane.
        /// </summary>
        /// <param name="view3d">3D view.</param>
        /// <param name="origin">Planar position.</param>
        /// <param name="viewDirection">View direction.</param>
        /// <param name="foundXyz">Projected point if found.</param>
        /// <param name="logger">Plugin logger.</param>
        /// <returns>True if the point was found, otherwise false.</returns>
        public static bool TryFindClosestElementPoint(this View3D view3d, XYZ origin, XYZ viewDirection, out XYZ foundXyz, ILogger? logger)
        {
            view3d.ThrowIfNull(nameof(view3d));
            origin.ThrowIfNull(nameof(origin));
            viewDirection.ThrowIfNull(nameof(viewDirection));

            // The out value defaults to the input point, so callers still get a usable position
            // when false is returned.
            foundXyz = origin;

            try
            {
                ReferenceIntersector refIntersector = new ReferenceIntersector(view3d);

                // ViewDirection points toward the viewer, so it is negated to cast into the model.
                // The nearest reference by Proximity is taken as the visible surface.
                ReferenceWithContext? rwc = refIntersector.Find(origin, viewDirection.Negate()).OrderBy(rwc => rwc.Proximity).FirstOrDefault();
                if (rwc != null)
                {
                    foundXyz = rwc.GetReference().GlobalPoint;
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Failed to find point on closest element to the view plane.");
            }

            return false;
        }

        /// <summary>
        /// Gets the model-to-view transform for the current view.
        /// Returns null for perspective 3D views (no affine inverse exists).
        /// </summary>
        public static Transform? GetModelToViewTransform(this View view)
        {
            if (view.Is2D())
            {
                // Sheets and drafting views are already in view coordinates, so the identity
                // transform is returned.
                return Transform.Identity;
            }

            // Perspective views return null because their projection is not affine. Callers use
            // null to choose the perspective code path.
            return view.IsPerspective3D()
                ? null
                : view.GetModelToProjectionTransforms()[0].GetModelToProjectionTransform();
        }

        /// <summary>
        /// Projects a point in model coordinates into the current view space.
        /// Handles 2D, orthographic 3D, and perspective.
        /// </summary>
        /// <param name="view">The view to project into.</param>
        /// <param name="point">Point in model coordinates.</param>
        /// <param name="logger">Optional logger for perspective diagnostics.</param>
        /// <returns>Projected point in view coordinates.</returns>
        public static XYZ ProjectModelPointToView(this View view, XYZ point, ILogger? logger = null)
        {
            if (view.Is2D())
            {
                // 2D views need no projection, so the point is returned unchanged.
                return point;
            }

            if (view.IsPerspective3D())
            {
                return ProjectPointToPerspectiveView((View3D)view, point, logger);
            }

            // Orthographic 3D view - use the standard projection transform via Transform.OfPoint().
            var transform = view.GetModelToProjectionTransforms()[0].GetModelToProjectionTransform();
            return transform.OfPoint(point);
        }

        /// <summary>
        /// Takes scales for view screen pixels for x and y.
        /// </summary>
        /// <param name="view">Revit view to calculate scales for.</param>
        /// <returns>X and Y screen scales in pixels per feet.</returns>
        public static (double X, double Y, XYZ minPoint, XYZ maxPoint) CalculateViewScreenScales(this View view)
        {
            UIView uiView = view.GetUIView();

            IList<XYZ> zoomCorners = uiView.GetZoomCorners();
            // Corner 0 is treated as the minimum and corner 1 as the maximum. The scales below
            // assume this order and would turn negative if it were reversed.
            XYZ minPoint = ProjectModelPointToView(view, zoomCorners[0]);
            XYZ maxPoint = ProjectModelPointToView(view, zoomCorners[1]);

            var rectangle = uiView.GetWindowRectangle();

            int windowWidth = rectangle.Right - rectangle.Left;
            int windowHeight = rectangle.Bottom - rectangle.Top;
            double viewWidth = maxPoint.X - minPoint.X;
            double viewHeight = maxPoint.Y - minPoint.Y;

            // Dividing pixels by view units gives pixels per view unit. A zero-size view gives
            // infinity.
            double scaleX = windowWidth / viewWidth;
            double scaleY = windowHeight / viewHeight;

            return (scaleX, scaleY, minPoint, maxPoint);
        }

        /// <summary>
        /// Takes scales for sheet view screen pixels for x and y.
        /// Includes corrections to be sure window is attached to the same model position.
        /// </summary>
        /// <param name="view3D">Revit plugin view to calculate scales for.</param>
        /// <returns>X and Y screen scales in pixels per feet.</returns>
        public static (double X, double Y, XYZ minPoint, XYZ maxPoint) CalculateSheetViewScreenScales(this View view3D)
        {
            UIView uiView = view3D.GetUIView();

            IList<XYZ> zoomCorners = uiView.GetZoomCorners();
            Autodesk.Revit.DB.Rectangle rectangle = uiView.GetWindowRectangle();

            // Unlike CalculateViewScreenScales, this always uses the projection transform, so the
            // 2D and perspective branches are not applied here.
            var projectTransform = view3D.GetModelToProjectionTransforms()[0].GetModelToProjectionTransform();

            var projectedMin = projectTransform.OfPoint(zoomCorners[0]);
            var projectedMax = projectTransform.OfPoint(zoomCorners[1]);

            // Min and max are taken separately for each axis because projection can swap the
            // corners, which would otherwise give negative scales.
            double minX = Math.Min(projectedMin.X, projectedMax.X);
            double maxX = Math.Max(projectedMin.X, projectedMax.X);
            double minY = Math.Min(projectedMin.Y, projectedMax.Y);
            double maxY = Math.Max(projectedMin.Y, projectedMax.Y);

            XYZ minPoint = new XYZ(minX, minY, 0.0);
            XYZ maxPoint = new XYZ(maxX, maxY, 0.0);

            int windowWidth = rectangle.Right - rectangle.Left;
            int windowHeight = rectangle.Bottom - rectangle.Top;
            double viewWidth = maxPoint.X - minPoint.X;
            double viewHeight = maxPoint.Y - minPoint.Y;

            double scaleX = windowWidth / viewWidth;
            double scaleY = windowHeight / viewHeight;

            return (scaleX, scaleY, minPoint, maxPoint);
        }

        /// <summary>
        /// Gets the camera basis vectors for the current view.
        /// </summary>
        public static (XYZ Right, XYZ Up, XYZ ViewDir) GetCameraDirections(this View view)
        {
            // ViewDirection points toward the viewer, so it is negated to get the forward
            // direction. Right is then forward × up.
            var viewDir = (-view.ViewDirection).Normalize();
            var up = view.UpDirection.Normalize();
            var right = viewDir.CrossProduct(up).Normalize();
            return (right, up, viewDir);
        }

        /// <summary>
        /// Obtains a point in view coordinates from the given window client point.
        /// </summary>
        /// <param name="view">Revit view.</param>
        /// <param name="clientX">Client X coordinate.</param>
        /// <param name="clientY">Client Y coordinate.</param>
        /// <returns>Point in view coordinates.</returns>
        public static XYZ GetViewPointFromClientCoordinates(this View view, int clientX, int clientY)
        {
            var (scaleX, scaleY, minPoint, maxPoint) = CalculateViewScreenScales(view);

            // Client Y grows downward while view Y grows upward, so Y is measured down from the
            // top edge, maxPoint.Y.
            double xMoved = clientX / scaleX;
            double yMoved = clientY / scaleY;

            var x = minPoint.X + xMoved;
            var y = maxPoint.Y - yMoved;

            return new XYZ(x, y, 0.0);
        }

        /// <summary>
        /// Projects a view-space point back into model coordinates via the inverse of the model-to-view transform.
        /// Returns null for perspective views or if the inverse is unavailable.
        /// </summary>
        /// <param name="view">The view to project from.</param>
        /// <param name="viewPoint">Point in view coordinates.</param>
        /// <returns>Point in model coordinates, or null if not possible.</returns>
        public static XYZ? ProjectViewPointToModel(this View view, XYZ viewPoint)
        {
            var reverseTransform = view.GetModelToViewTransform()?.Inverse;
            return reverseTransform?.OfPoint(viewPoint);
        }

        /// <summary>
        /// Takes client window rect according to Revit view transform and provided window width and height.
        /// </summary>
        /// <param name="view">Revit view to calculate window rect for.</param>
        /// <param name="viewPoint">Revit view point for where window should be placed.</param>
        /// <param name="windowWidth">Proper window width in DPs.</param>
        /// <param name="windowHeight">Proper window height in DPs.</param>
        /// <param name="shiftX">X shift in pixels.</param>
        /// <param name="shiftY">Y shift in pixels.</param>
        /// <param name="viewHwnd">View HWND.</param>
        /// <returns>Client window rectangle.</returns>
        public static Rectangle CalculateWindowRect(this View view, XYZ viewPoint, int windowWidth, int windowHeight, int shiftX, int shiftY, nint viewHwnd)
        {
            var (scaleX, scaleY, minPoint, maxPoint) = CalculateViewScreenScales(view);

            double xMoved = viewPoint.X - minPoint.X;
            // Y is measured from the top of the view because screen Y grows downward.
            double yMoved = maxPoint.Y - viewPoint.Y;

            double rectX = xMoved * scaleX;
            double rectY = yMoved * scaleY;

            double dpiScale = NativeMethods.GetDpiScale(viewHwnd);

            // At a non-unit DPI one pixel is subtracted after rounding. For example, 300 DP at a
            // DPI scale of 1.25 gives 375 - 1 = 374 pixels.
            int pixelWidth = (int)(Math.Round(windowWidth * dpiScale, MidpointRounding.AwayFromZero) - (dpiScale.IsEqualTo(1.0) ? 0 : 1));
            int pixelHeight = (int)(Math.Round(windowHeight * dpiScale, MidpointRounding.AwayFromZero) - (dpiScale.IsEqualTo(1.0) ? 0 : 1));

            // The shift is in DPs, so it is scaled by DPI. A positive shiftY moves the window up,
            // which is why it is subtracted.
            return new Rectangle((int)(rectX + shiftX * dpiScale), (int)(rectY - shiftY * dpiScale), pixelWidth, pixelHeight);
        }

        /// <summary>
        /// Pans the view to show the provided window.
        /// </summary>
        /// <param name="view">Revit view.</param>
        /// <param name="viewHwnd">Window handle of the view.</param>
        /// <param name="windowRect">Window rectangle in client coordinates with its passing origin.</param>
        /// <param name="centeringMarginPixel">Distance between comment and panned position in pixels.</param>
        /// <param name="logger">Plugin logger.</param>
        /// <returns>Window rectangle which was calculated during panning.</returns>
        public static Rectangle PanViewToShowWindow(this View view, nint viewHwnd, Rectangle windowRect, int centeringMarginPixel, ILogger? logger)
        {
            // This converts client pixels into view-space units. The out scales are view units per
            // pixel and are used to turn the pixel margin into view units.
            Rect viewRect = windowRect.FromScreenToView(view, out double viewScreenScaleX, out double viewScreenScaleY);

            double dpiScale = NativeMethods.GetDpiScale(viewHwnd);
            // This turns the pixel margin into view-space units for each axis, scaled by the
            // monitor DPI.
            double horizontalMarginPixelSize = centeringMarginPixel * viewScreenScaleX * dpiScale;
            double verticalMarginPixelSize = centeringMarginPixel * viewScreenScaleY * dpiScale;

            UIView uiView = view.GetUIView();
            IList<XYZ> zoomCorners = uiView.GetZoomCorners();
            XYZ leftCorner = zoomCorners[0];
            XYZ rightCorner = zoomCorners[1];

            XYZ minPoint = ProjectModelPointToView(view, leftCorner, logger);
            XYZ maxPoint = ProjectModelPointToView(view, rightCorner, logger);

            Outline viewOutline = new Outline(minPoint, maxPoint);
            // The view center is used as the target when recentering the window horizontally.
            XYZ viewCenter = (viewOutline.MaximumPoint + viewOutline.MinimumPoint) / 2.0;

            // If the whole window already fits inside the visible area, nothing is panned and the
            // rectangle is returned unchanged.
            if (viewOutline.IsRectangleInside(viewRect.X, viewRect.Y, viewRect.Width, viewRect.Height))
            {
                logger?.LogTrace("PanViewToShowWindow: Window is fully inside view canvas, no panning needed.");
                return windowRect;
            }

            double targetX = viewRect.X;
            double targetY = viewRect.Y;

            // Full recentering happens when the window is entirely outside the view, or when it is
            // at least as tall as the view and cannot fit vertically. Otherwise only the crossed
            // edges are corrected.
            if (viewOutline.IsRectangleOutside(viewRect.X, viewRect.Y, viewRect.Width, viewRect.Height) ||
                viewRect.Height.IsGreaterOrEqualTo(viewOutline.MaximumPoint.Y - viewOutline.MinimumPoint.Y))
            {
                if (viewRect.X.IsGreaterOrEqualTo(viewOutline.MaximumPoint.X))
                {
                    // When the window sits at or past the right edge, this collapses to centering
                    // it horizontally: targetX = viewCenter.X - Width/2. For example, with an
                    // outline from 0 to 100 and a width of 20, targetX is 40 whatever viewRect.X
                    // was.
                    targetX = viewRect.X - (viewRect.X - viewOutline.MaximumPoint.X) - (viewOutline.MaximumPoint.X - viewCenter.X + viewRect.Width / 2.0);
                }
                else if (viewRect.X.IsLessOrEqualTo(viewOutline.MinimumPoint.X))
                {
                    // When the window sits at or past the left edge, this collapses to the same
                    // centered value, viewCenter.X - Width/2.
                    targetX = viewRect.X + (viewOutline.MinimumPoint.X - viewRect.X) + (viewCenter.X - viewRect.Width / 2.0 - viewOutline.MinimumPoint.X);
                }
                else if (viewRect.X.IsGreaterOrEqualTo(viewCenter.X - viewRect.Width / 2.0))
                {
                    // Again this reduces to viewCenter.X - Width/2, so every horizontal branch
                    // here centers the window.
                    targetX = viewRect.X - (viewRect.X - viewCenter.X) - viewRect.Width / 2.0;
                }
                else if (viewRect.X.IsLessOrEqualTo(viewCenter.X - viewRect.Width / 2.0))
                {
                    targetX = viewRect.X + viewCenter.X - viewRect.X - viewRect.Width / 2.0;
                }

                // Y is the window's top edge in view space, and the window extends downward by
                // Height. The Y branches below use verticalMarginPixelSize, which is a view-space
                // length despite the name.
                if (viewRect.Y.IsGreaterOrEqualTo(viewOutline.MaximumPoint.Y))
                {
                    // This reduces to targetY = MaximumPoint.Y - margin, placing the window's top
                    // one margin below the view's top.
                    targetY = viewRect.Y - (viewRect.Y - viewOutline.MaximumPoint.Y + verticalMarginPixelSize);
                }
                else if (viewRect.Y.IsLessOrEqualTo(viewOutline.MinimumPoint.Y))
                {
                    // This also reduces to MaximumPoint.Y - margin. A window below the view is
                    // brought to the same top-aligned position.
                    targetY = viewRect.Y + (viewOutline.MaximumPoint.Y - viewRect.Y - verticalMarginPixelSize);
                }
                else if (viewRect.Y.IsGreaterOrEqualTo(viewOutline.MaximumPoint.Y - verticalMarginPixelSize))
                {
                    targetY = viewRect.Y - (viewRect.Y - viewOutline.MaximumPoint.Y) - verticalMarginPixelSize;
                }
                else if (viewRect.Y.IsLessOrEqualTo(viewOutline.MaximumPoint.Y - verticalMarginPixelSize))
                {
                    targetY = viewRect.Y + viewOutline.MaximumPoint.Y - viewRect.Y - verticalMarginPixelSize;
                }
            }
            else
            {
                // Only shift the window if it crosses the viewport edge.
                if (viewRect.X.IsLessOrEqualTo(viewOutline.MinimumPoint.X))
                {
                    // This reduces to MinimumPoint.X + margin, pushing the left edge just inside
                    // the view.
                    targetX = viewRect.X + (viewOutline.MinimumPoint.X - viewRect.X) + horizontalMarginPixelSize;
                }

                if ((viewRect.X + viewRect.Width).IsGreaterOrEqualTo(viewOutline.MaximumPoint.X))
                {
                    // This reduces to MaximumPoint.X - Width - margin, so the right edge lands one
                    // margin inside the view.
                    targetX = viewRect.X - (viewRect.X + viewRect.Width - viewOutline.MaximumPoint.X) - horizontalMarginPixelSize;
                }

                if (viewRect.Y.IsGreaterOrEqualTo(viewOutline.MaximumPoint.Y))
                {
                    targetY = viewRect.Y - (viewRect.Y - viewOutline.MaximumPoint.Y) - horizontalMarginPixelSize;
                }

                // The bottom edge is Y - Height. Adding Height back makes the result
                // MinimumPoint.Y + Height + margin, so the bottom lands one margin above the view
                // minimum.
                if ((viewRect.Y - viewRect.Height).IsLessOrEqualTo(viewOutline.MinimumPoint.Y))
                {
                    targetY = viewRect.Y + (viewOutline.MinimumPoint.Y - viewRect.Y + viewRect.Height) + horizontalMarginPixelSize;
                }
            }

            logger?.LogTrace("PanViewToShowWindow: Target position calculated: ({TargetX}, {TargetY}). Original: ({OrigX}, {OrigY}).", targetX, targetY, viewRect.X, viewRect.Y);

            // A null transform means a perspective view, which has no affine inverse, so the
            // perspective pan path is taken.
            var reverseTransform = view.GetModelToViewTransform()?.Inverse;

            if (reverseTransform is not null)
            {
                logger?.LogTrace("PanViewToShowWindow: Using orthographic panning (reverseTransform available).");
                XYZ newViewCenterPoint = reverseTransform.OfPoint(new XYZ(targetX, targetY, 0.0));
                // The delta maps the window's current view position onto the target in model
                // space. Shifting both zoom corners by it moves the camera, so the window lands at
                // the target.
                XYZ delta = reverseTransform.OfPoint(new XYZ(viewRect.X, viewRect.Y, 0.0)) - newViewCenterPoint;
                // Both corners move by the same delta, so the zoom level is kept and only the
                // center changes.
                uiView.ZoomAndCenterRectangle(leftCorner + delta, rightCorner + delta);
            }
            else
            {
                logger?.LogTrace("PanViewToShowWindow: Using perspective panning (reverseTransform is null).");
                PanPerspectiveViewToShowComment(uiView, (View3D)view, viewRect, viewOutline, targetX, targetY, leftCorner, rightCorner, logger);
            }

            return windowRect;
        }

        /// <summary>
        /// Gets the active plan view phase.
        /// </summary>
        /// <param name="view">The view to inspect.</param>
        /// <returns>The phase element id, or null when no phase filter is set.</returns>
        public static ElementId? GetPhaseId(this View view)
        {
            view.ThrowIfNull(nameof(view));

            return view.ReadPhaseId(BuiltInParameter.VIEW_PHASE);
        }

        /// <summary>
        /// Checks whether the given room phase belongs to the view phase.
        /// </summary>
        /// <param name="view">The active view.</param>
        /// <param name="room">The room to inspect.</param>
        /// <returns>True if the room phase matches the view phase filter.</returns>
        public static bool IsRoomPhaseShown(this View view, Room room)
        {
            view.ThrowIfNull(nameof(view));
            room.ThrowIfNull(nameof(room));

            ElementId? viewPhaseId = view.GetPhaseId();
            // A view with no phase accepts every room.
            if (viewPhaseId is null)
            {
                return true;
            }

            // A room whose phase is unset yields null, which never equals a real phase id, so such
            // a room is reported as not shown.
            return room.ReadPhaseId(BuiltInParameter.ROOM_PHASE) == viewPhaseId;
        }

        /// <summary>
        /// Reads a phase element id parameter.
        /// </summary>
        /// <param name="element">The element to read from.</param>
        /// <param name="parameterId">The phase parameter id.</param>
        /// <returns>The phase id, or null when the parameter is unset.</returns>
        private static ElementId? ReadPhaseId(this Element element, BuiltInParameter parameterId)
        {
            Parameter parameter = element.get_Parameter(parameterId);
            // An InvalidElementId is treated the same as an unset parameter, so callers only ever
            // see null or a real phase id.
            if (parameter is null || !parameter.HasValue || parameter.AsElementId() == ElementId.InvalidElementId)
            {
                return null;
            }

            return parameter.AsElementId();
        }

        /// <summary>
        /// Camera frustum bounds on the view plane at unit distance along view forward (matches Revit zoom corners convention).
        /// </summary>
        private static bool TryGetFrustumBoundsFromZoomCorners(
            XYZ eye,
            XYZ right,
            XYZ up,
            XYZ forward,
            IList<XYZ>? zoomCorners,
            out double uMin,
            out double uMax,
            out double vMin,
            out double vMax)
        {
            uMin = uMax = vMin = vMax = 0;

            if (zoomCorners is null || zoomCorners.Count < 2)
            {
                return false;
            }

            var d0 = zoomCorners[0] - eye;
            var d1 = zoomCorners[1] - eye;
            var z0 = d0.DotProduct(forward);
            var z1 = d1.DotProduct(forward);
            // A corner at or behind the eye plane has no finite perspective projection. Rejecting
            // it here lets the caller fall back to the view Outline.
            if (z0 <= 1e-6 || z1 <= 1e-6)
            {
                return false;
            }

            // These are perspective-divided coordinates on the plane at unit distance along
            // forward. The same u/v convention is used to build the ray direction (forward +
            // u*right + v*up).
            var u0 = d0.DotProduct(right) / z0;
            var v0 = d0.DotProduct(up) / z0;
            var u1 = d1.DotProduct(right) / z1;
            var v1 = d1.DotProduct(up) / z1;

            uMin = Math.Min(u0, u1);
            uMax = Math.Max(u0, u1);
            vMin = Math.Min(v0, v1);
            vMax = Math.Max(v0, v1);

            // A frustum of zero width or height would cause division by zero when mapping pixels,
            // so it is reported as a failure.
            return uMax - uMin >= 1e-6 && vMax - vMin >= 1e-6;
        }

        /// <summary>
        /// Intersects a ray with the plane perpendicular to the view direction passing through the original model position.
        /// </summary>
        private static XYZ IntersectRayWithViewParallelPlane(XYZ rayOrigin, XYZ viewDirUnit, XYZ planeOrigin, XYZ fallback)
        {
            var lsp = (planeOrigin - rayOrigin).DotProduct(viewDirUnit);
            // A negative distance means the plane lies behind the ray origin, so the fallback
            // point is returned instead.
            if (lsp >= 0)
            {
                return rayOrigin + viewDirUnit * lsp;
            }

            return fallback;
        }

        /// <summary>
        /// Obtains export options for provided arguments.
        /// </summary>
        /// <param name="view">Revit plugin view.</param>
        /// <param name="tempFolder">Path to the temporary folder where image will be created.</param>
        /// <param name="imageName">Name of image that will be created.</param>
        /// <param name="zoom">Image ZOOM value.</param>
        /// <param name="imageResolution">Image resolution DPI.</param>
        /// <returns>Image export options.</returns>
        private static ImageExportOptions GetExportOptions(View view, string tempFolder, string imageName, int zoom, SheetResolution imageResolution)
        {
            var exportOptions = new ImageExportOptions
            {
                FilePath = Path.Combine(tempFolder, imageName),
                ExportRange = ExportRange.SetOfViews,
                ZoomType = ZoomFitType.Zoom,
                Zoom = zoom,
                ImageResolution = (ImageResolution)imageResolution,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG
            };
            exportOptions.SetViewsAndSheets(new List<ElementId>() { view.Id });

            return exportOptions;
        }

        /// <summary>
        /// Obtains export options for provided arguments.
        /// </summary>
        /// <param name="view">Revit plugin view.</param>
        /// <param name="tempFolder">Path to the temporary folder where image will be created.</param>
        /// <param name="imageName">Name of image that will be created.</param>
        /// <param name="fitDirectionType">Revit image export fit direction type.</param>
        /// <param name="pixelSize">Pixel size for image fit direction.</param>
        /// <returns>Image export options.</returns>
        private static ImageExportOptions GetExportOptions(View view, string tempFolder, string imageName, FitDirectionType fitDirectionType, int pixelSize)
        {
            var exportOptions = new ImageExportOptions
            {
                FilePath = Path.Combine(tempFolder, imageName),
                ExportRange = ExportRange.SetOfViews,
                ZoomType = ZoomFitType.FitToPage,
                FitDirection = fitDirectionType,
                PixelSize = pixelSize,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG
            };
            exportOptions.SetViewsAndSheets(new List<ElementId>() { view.Id });

            return exportOptions;
        }

        private static Bitmap ExportToBitmap(Document document, View view, string tempFolder, string imageName, ImageExportOptions imageExportOptions, ILogger? logger)
        {
            try
            {
                logger?.LogDebug("Exporting view with name {Name} and id {Id} to {Folder}.", view.Name, view.Id, tempFolder);

                document.ExportImage(imageExportOptions);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to export image.");
                throw;
            }

            // Revit may change the file name on export, so the file is matched by the GUID
            // fragment it contains rather than by an exact path.
            string? exportedImagePath = Directory.GetFiles(tempFolder).ToList().Find(f => Path.GetFileName(f).Contains(imageName));
            if (string.IsNullOrEmpty(exportedImagePath))
            {
                throw new FileNotFoundException("Exported image not found.");
            }

            logger?.LogDebug("View with name {Name} and id {Id} was exported successfully to {Path}.", view.Name, view.Id, exportedImagePath);

            try
            {
                using Bitmap bitmap = new Bitmap(exportedImagePath);
                // The bitmap is copied so the file handle from the first Bitmap is released before
                // the file is deleted in finally.
                return new Bitmap(bitmap);
            }
            finally
            {
                // The temp file is deleted even when reading fails, so failed exports leave
                // nothing behind in the folder.
                File.Delete(exportedImagePath);
            }
        }

        private static byte[] ExportPng(View view, string tempFolder, string imageName, ImageExportOptions imageExportOptions, ILogger? logger, out Size size)
        {
            try
            {
                logger?.LogDebug("Exporting view with name {Name} and id {Id} to {Folder}.", view.Name, view.Id, tempFolder);

                view.Document.ExportImage(imageExportOptions);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to export image.");
                throw;
            }

            string? exportedImagePath = Directory.GetFiles(tempFolder).ToList().Find(f => Path.GetFileName(f).Contains(imageName));
            if (string.IsNullOrEmpty(exportedImagePath))
            {
                throw new FileNotFoundException("Exported image not found.");
            }

            logger?.LogDebug("View with name {Name} and id {Id} was exported successfully to {Path}.", view.Name, view.Id, exportedImagePath);
            try
            {
                // The size is read before the bytes, and both happen before the finally block
                // deletes the file.
                size = exportedImagePath.GetImageSizeByPath();
                return File.ReadAllBytes(exportedImagePath);
            }
            finally
            {
                File.Delete(exportedImagePath);
            }
        }

        /// <summary>
        /// Projects a point from model coordinates to view coordinates for perspective-mode 3D views.
        /// Uses view frustum properties to compute correct normalized coordinates.
        /// </summary>
        /// <param name="view3D">3D view in perspective mode.</param>
        /// <param name="point">Point in model coordinates.</param>
        /// <param name="logger">Logger for diagnostic messages.</param>
        /// <returns>Projected point in view coordinates, or the origin if the point is at or behind the camera.</returns>
        private static XYZ ProjectPointToPerspectiveView(this View3D view3D, XYZ point, ILogger? logger = null)
        {
            // For perspective 3D views, use view frustum properties
            // The view direction vectors and origin define the perspective projection
            var (rightDir, upDir, viewDir) = view3D.GetCameraDirections();

            // Get view origin (camera position in model space)
            var eyePosition = view3D.Origin;

            // Calculate the distance from eye to the point along the view direction
            var vectorToPoint = point - eyePosition;
            // This is depth along the forward camera axis. Points with a depth of epsilon or less
            // are treated as not projectable.
            var distanceAlongViewDirection = vectorToPoint.DotProduct(viewDir);

            // Project the vector onto the right and up axes
            var projectedX = vectorToPoint.DotProduct(rightDir);
            var projectedY = vectorToPoint.DotProduct(upDir);

            // Handle edge cases: point behind camera or at camera plane
            const double epsilon = 0.01; // Small epsilon to avoid division by zero
            if (distanceAlongViewDirection <= epsilon)
            {
                logger?.LogWarning("Point is at or behind the camera. Using default projection.");
                // The view-space origin is returned as a sentinel, which callers cannot tell apart
                // from a real projection at the origin.
                return new XYZ(0, 0, 0);
            }

            var model = view3D.Outline;
            var frustumWidth = model.Max.U - model.Min.U;
            var frustumHeight = model.Max.V - model.Min.V;

            // This applies the perspective divide and then scales by half the Outline extent. For
            // example, with a frustum width of 2, projectedX 3 and a depth of 6, normalizedX is
            // 0.5.
            var normalizedX = (frustumWidth * 0.5) * projectedX / distanceAlongViewDirection;
            var normalizedY = (frustumHeight * 0.5) * projectedY / distanceAlongViewDirection;

            // Return the projected point in normalized view coordinates
            return new XYZ(normalizedX, normalizedY, 0);
        }

        /// <summary>
        /// Converts client window coordinates to screen coordinates within the window.
        /// </summary>
        /// <param name="rect">Client window rectangle.</param>
        /// <param name="view">Revit view.</param>
        /// <param name="xScale">Screen X scale.</param>
        /// <param name="yScale">Screen Y scale.</param>
        /// <returns>Screen rectangle within the window.</returns>
        private static Rect FromScreenToView(this Rectangle rect, View view, out double xScale, out double yScale)
        {
            var (scaleX, scaleY, minPoint, maxPoint) = CalculateViewScreenScales(view);

            // This is the inverse of the view-to-client mapping used in CalculateWindowRect, with
            // the Y axis flipped from the top edge.
            double x = rect.X / scaleX + minPoint.X;
            double y = maxPoint.Y - rect.Y / scaleY;
            double width = rect.Width / scaleX;
            double height = rect.Height / scaleY;

            // The out scales are reciprocals, giving view units per pixel.
            yScale = 1.0 / scaleY;
            xScale = 1.0 / scaleX;

            return new Rect(x, y, width, height);
        }

        /// <summary>
        /// Pans a perspective-mode 3D view by the offset needed to show the comment,
        /// computed as the difference between the current and desired window positions in view space.
        /// </summary>
        /// <param name="uiView">UIView to apply the pan to.</param>
        /// <param name="view">3D view in perspective mode.</param>
        /// <param name="windowRect">Current window rect in view-space units.</param>
        /// <param name="viewOutline">The current view's outline.</param>
        /// <param name="targetX">Target X position in view-space units.</param>
        /// <param name="targetY">Target Y position in view-space units.</param>
        /// <param name="leftCorner">Leftmost zoom corner.</param>
        /// <param name="rightCorner">Rightmost zoom corner.</param>
        /// <param name="logger">Logger for diagnostic messages.</param>
        private static void PanPerspectiveViewToShowComment(
            UIView uiView,
            View3D view,
            Rect windowRect,
            Outline viewOutline,
            double targetX,
            double targetY,
            XYZ leftCorner,
            XYZ rightCorner,
            ILogger? logger)
        {
            try
            {
                // Check if window is fully visible in the current view
                XYZ viewMin = viewOutline.MinimumPoint;
                XYZ viewMax = viewOutline.MaximumPoint;
                double windowMinX = windowRect.X;
                double windowMaxX = windowRect.X + windowRect.Width;
                double windowMaxY = windowRect.Y;
                double windowMinY = windowRect.Y - windowRect.Height;

                // This check repeats the caller's containment test using top-edge Y semantics, so
                // a window already in view is left as it is.
                if (windowMinX >= viewMin.X && windowMaxX <= viewMax.X &&
                    windowMaxY <= viewMax.Y && windowMinY >= viewMin.Y)
                {
                    logger?.LogTrace("Perspective view: Comment window is already fully visible at current position. " +
                                    "Window: ({MinX}, {MinY}) to ({MaxX}, {MaxY}), View: ({ViewMinX}, {ViewMinY}) to ({ViewMaxX}, {ViewMaxY}).",
                                    windowMinX, windowMinY, windowMaxX, windowMaxY, viewMin.X, viewMin.Y, viewMax.X, viewMax.Y);
                    return;
                }

                // Calculate deltas in view space to apply the pan offset as a camera offset
                // The delta tells us the distance between current and target positions
                double currentViewOffsetX = windowRect.X - targetX;
                double currentViewOffsetY = windowRect.Y - targetY;

                logger?.LogTrace("Perspective view: Panning needed. Current pos: ({CurrentX}, {CurrentY}), " +
                                "Target pos: ({TargetX}, {TargetY}), Camera offset: ({OffsetX}, {OffsetY}).",
                                windowRect.X, windowRect.Y, targetX, targetY, currentViewOffsetX, currentViewOffsetY);

                // Get view dimensions for scaling from screen to model pan
                double viewWidth = viewMax.X - viewMin.X;
                double viewHeight = viewMax.Y - viewMin.Y;
                var (rightDir, upDir, viewDir) = view.GetCameraDirections();

                // We derive per-view scaling from corner-to-corner mapping in model coordinates.
                var cornerDelta = rightCorner - leftCorner;
                double cornerDeltaRight = cornerDelta.DotProduct(rightDir);
                double cornerDeltaUp = cornerDelta.DotProduct(upDir);

                // This is model feet per view unit along each camera axis, taken from the
                // corner-to-corner span. A zero view width or height gives infinity.
                double axisScaleRight = cornerDeltaRight / viewWidth;
                double axisScaleUp = cornerDeltaUp / viewHeight;

                var viewSpacePan = rightDir * currentViewOffsetX * axisScaleRight + upDir * currentViewOffsetY * axisScaleUp;

                // Both corners are shifted equally, which pans without changing the zoom level.
                uiView.ZoomAndCenterRectangle(leftCorner + viewSpacePan, rightCorner + viewSpacePan);

                logger?.LogTrace("Perspective view: Panned view by offset ({OffsetX}, {OffsetY}) in view space, camera offset magnitude: {Magnitude} ft. Scale factors: ({ScaleX}, {ScaleY}).",
                                currentViewOffsetX, currentViewOffsetY, viewSpacePan.GetLength(), axisScaleRight, axisScaleUp);
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Failed to pan perspective view to show comment.");
            }
        }

        /// <summary>
        /// Attempts to project a client point back into model coordinates using perspective geometry.
        /// </summary>
        /// <param name="view3d">3D perspective view.</param>
        /// <param name="clientX">Client X coordinate.</param>
        /// <param name="clientY">Client Y coordinate.</param>
        /// <param name="originalModelPosition">Original model position used as fallback plane anchor.</param>
        /// <param name="windowWidthOverride">When &gt; 0 and height &gt; 0 (sheet logical units), replaces the <see cref="UIView"/> window rectangle width for UV scaling.</param>
        /// <param name="windowHeightOverride">See <paramref name="windowWidthOverride"/>.</param>
        /// <returns>Projected model position or null if projection is not possible.</returns>
        internal static XYZ? TryProjectPerspectiveView3DClientToModelOnGeometry(
            this View3D view3d,
            int clientX,
            int clientY,
            XYZ originalModelPosition,
            int windowWidthOverride = 0,
            int windowHeightOverride = 0)
        {
            view3d.ThrowIfNull(nameof(view3d));
            originalModelPosition.ThrowIfNull(nameof(originalModelPosition));

            int width;
            int height;
            UIView? uiView = null;
            if (windowWidthOverride > 0 && windowHeightOverride > 0)
            {
                width = windowWidthOverride;
                height = windowHeightOverride;
            }
            else
            {
                uiView = view3d.GetUIView();
                Autodesk.Revit.DB.Rectangle rect = uiView.GetWindowRectangle();
                width = rect.Right - rect.Left;
                height = rect.Bottom - rect.Top;
            }

            if (width <= 0 || height <= 0)
            {
                return null;
            }

            var cam = view3d.GetCameraDirections();
            XYZ rightDir = cam.Right;
            XYZ upDir = cam.Up;
            XYZ eye = view3d.Origin;

            // A UIView is still needed for the zoom corners even when the width and height come
            // from overrides.
            uiView ??= view3d.GetUIView();
            var zoomCorners = uiView.GetZoomCorners();

            if (!TryGetFrustumBoundsFromZoomCorners(eye, rightDir, upDir, cam.ViewDir, zoomCorners,
                    out var uMin, out var uMax, out var vMin, out var vMax))
            {
                BoundingBoxUV model = view3d.Outline;
                uMin = model.Min.U;
                uMax = model.Max.U;
                vMin = model.Min.V;
                vMax = model.Max.V;
            }

            // The values are not actually clamped, so pixels outside the window extrapolate past
            // the frustum bounds.
            var pixelXClamped = clientX;
            var pixelYClamped = clientY;
            // The pixel is mapped linearly across the frustum: u grows left to right from uMin,
            // and v falls from vMax as the pixel row goes down. For example, with a width of 800
            // and uMin..uMax of -0.5..0.5, clientX 200 gives u = -0.25.
            var uMovedFromMinimum = pixelXClamped / (double)width * (uMax - uMin);
            var vMovedFromMaximum = pixelYClamped / (double)height * (vMax - vMin);

            var u = uMin + uMovedFromMinimum;
            var v = vMax - vMovedFromMaximum;
            var forward = cam.ViewDir;

            // Hit on geometry along the exact ray.
            XYZ rayDir = (forward + rightDir.Multiply(u) + upDir.Multiply(v)).Normalize();

            try
            {
                // The ray is cast from the eye along the exact pixel ray. The nearest hit by
                // Proximity is the first visible surface.
                var hits = new ReferenceIntersector(view3d).Find(eye, rayDir);
                ReferenceWithContext? firstHit = hits?.OrderBy(h => h.Proximity).FirstOrDefault();
                if (firstHit is not null)
                {
                    return firstHit.GetReference().GlobalPoint;
                }
            }
            catch
            {
                // Fall through to fallback projection heuristics.
            }

            // Intersect the same ray with the plane through the original model point perpendicular to view forward.
            double denom = rayDir.DotProduct(forward);
            // A ray almost perpendicular to forward never meets the view-parallel plane, so no
            // point can be produced.
            if (Math.Abs(denom) < 1e-9)
            {
                return null;
            }

            double lsp = (originalModelPosition - eye).DotProduct(forward) / denom;
            // Only intersections in front of the eye are valid.
            if (lsp > 0)
            {
                return eye + rayDir.Multiply(lsp);
            }

            return null;
        }

        /// <summary>
        /// Projects a client point of an orthographic 3D view into model coordinates, preferring a hit on geometry.
        /// </summary>
        internal static XYZ? TryProjectOrthographicView3DClientToModelOnGeometry(
            this View3D view3d,
            int clientX,
            int clientY,
            XYZ originalModelPosition)
        {
            view3d.ThrowIfNull(nameof(view3d));
            originalModelPosition.ThrowIfNull(nameof(originalModelPosition));

            XYZ pt = view3d.GetViewPointFromClientCoordinates(clientX, clientY);
            XYZ? modelPosition = view3d.ProjectViewPointToModel(pt);
            if (modelPosition is null)
            {
                return null;
            }

            XYZ forward = view3d.ViewDirection.Normalize();
            // A degenerate view direction cannot form a ray, so the unprojected point is returned
            // as is.
            if (forward.GetLength() < 1e-12)
            {
                return modelPosition;
            }

            // The ray runs opposite to ViewDirection, which points from the model toward the
            // viewer, so the ray goes into the scene.
            XYZ rayDir = forward.Negate();
            try
            {
                var hits = new ReferenceIntersector(view3d).Find(modelPosition, rayDir);
                ReferenceWithContext? firstHit = hits?.OrderBy(h => h.Proximity).FirstOrDefault();
                if (firstHit is not null)
                {
                    return firstHit.GetReference().GlobalPoint;
                }
            }
            catch
            {
            }

            // This is the fallback when nothing is hit: the point on the ray that lies at the
            // original position's depth, or the unprojected point if that plane lies behind it.
            return IntersectRayWithViewParallelPlane(modelPosition, rayDir, originalModelPosition, modelPosition);
        }

        /// <summary>
        /// Projects a perspective 3D view model point to client (pixel) coordinates inside the view's window.
        /// Inverse of <see cref="TryProjectPerspectiveView3DClientToModelOnGeometry"/>.
        /// </summary>
        /// <param name="view3d">Perspective 3D view.</param>
        /// <param name="modelPoint">Point in model space.</param>
        /// <param name="pixelX">Client X (0 = left).</param>
        /// <param name="pixelY">Client Y (0 = top).</param>
        /// <param name="windowWidthOverride">When &gt; 0 and height &gt; 0, uses these dimensions instead of UIView window rect (logical sheet pixels).</param>
        /// <param name="windowHeightOverride">See <paramref name="windowWidthOverride"/>.</param>
        internal static bool TryProjectPerspectiveView3DModelToClientPixels(
            this View3D view3d,
            XYZ modelPoint,
            out double pixelX,
            out double pixelY,
            int windowWidthOverride = 0,
            int windowHeightOverride = 0)
        {
            pixelX = 0;
            pixelY = 0;

            int width;
            int height;
            UIView? uiView = null;
            if (windowWidthOverride > 0 && windowHeightOverride > 0)
            {
                width = windowWidthOverride;
                height = windowHeightOverride;
            }
            else
            {
                uiView = view3d.GetUIView();
                Autodesk.Revit.DB.Rectangle rect = uiView.GetWindowRectangle();
                width = rect.Right - rect.Left;
                height = rect.Bottom - rect.Top;
            }

            if (width <= 0 || height <= 0)
            {
                return false;
            }

            var cam = view3d.GetCameraDirections();
            var rightDir = cam.Right;
            var upDir = cam.Up;
            var eye = view3d.Origin;
            var rel = modelPoint - eye;
            // Points at or behind the eye plane have no pixel position, so false is returned and
            // the outputs stay 0.
            var d = rel.DotProduct(cam.ViewDir);
            if (d <= 1e-6)
            {
                return false;
            }

            double u = rel.DotProduct(rightDir) / d;
            double v = rel.DotProduct(upDir) / d;

            uiView ??= view3d.GetUIView();
            var zoomCorners = uiView.GetZoomCorners();
            if (!TryGetFrustumBoundsFromZoomCorners(eye, rightDir, upDir, cam.ViewDir, zoomCorners,
                    out var uMin, out var uMax, out var vMin, out var vMax))
            {
                BoundingBoxUV model = view3d.Outline;
                uMin = model.Min.U;
                uMax = model.Max.U;
                vMin = model.Min.V;
                vMax = model.Max.V;
            }

            // This is the inverse of the client-to-model mapping. With uMin..uMax of -0.5..0.5 and
            // a width of 800, u = 0 gives pixelX 400. Pixel Y grows downward from vMax.
            pixelX = (u - uMin) / (uMax - uMin) * width;
            pixelY = (vMax - v) / (vMax - vMin) * height;
            return true;
        }

        /// <summary>
        /// Maps a model point into sheet coordinates across the viewport box center.
        /// </summary>
        /// <param name="activeView">Currently activated view.</param>
        /// <param name="viewport">Viewport that belongs to the model view.</param>
        /// <param name="modelPosition">Model point.</param>
        /// <returns>Sheet coordinates for a model position that has shifted by the panning.</returns>
        internal static XYZ ProjectModelPointToSheetCoordinates(this View activeView, Viewport viewport, XYZ modelPosition)
        {
            var projectTransform = activeView.GetModelToProjectionTransforms()[0].GetModelToProjectionTransform();
            var projected = projectTransform.OfPoint(modelPosition);
            var outline = activeView.Outline;
            // The sheet position equals the viewport box center plus the point's offset from the
            // view Outline center, in projected units.
            var projectedCenterU = (outline.Min.U + outline.Max.U) / 2.0;
            var projectedCenterV = (outline.Min.V + outline.Max.V) / 2.0;
            var sheetCenter = viewport.GetBoxCenter();
            return new XYZ(sheetCenter.X + (projected.X - projectedCenterU), sheetCenter.Y + (projected.Y - projectedCenterV), 0.0);
        }

        internal static bool IsViewActivatedOnSheet(this View view, nint mainWindowHandle)
        {
            // This treats the view as activated on a sheet when its title is absent from the main
            // window caption.
            return !NativeMethods.GetWindowText(mainWindowHandle).Contains(view.Title);
        }

        internal static bool TryFindViewportForView(this View view, [NotNullWhen(false)] out Viewport? viewport)
        {
            // The first viewport showing this view is used. A view not placed on any sheet yields
            // false.
            viewport = view.Document.GetElementsByPredicate<Viewport>().FirstOrDefault(vp => vp.ViewId == view.Id);
            return viewport is not null;
        }

        internal static nint GetCommentCanvasWindowHandle(this View view)
        {
            Autodesk.Revit.DB.Rectangle activeWindowRect = view.GetUIView().GetWindowRectangle();

            // The window under the center of the view rectangle is used as the starting point for
            // walking up the parent chain.
            NativeMethods.POINT point = new()
            {
                X = (activeWindowRect.Left + activeWindowRect.Right) / 2,
                Y = (activeWindowRect.Top + activeWindowRect.Bottom) / 2
            };

            var hwnd = NativeMethods.WindowFromPointWithPerMonitorAwareContext(point);
            while (hwnd != IntPtr.Zero)
            {
                var className = NativeMethods.GetClassName(hwnd);
                // The walk goes up through the parent windows until it reaches the window with the
                // canvas class. If none is found, zero is returned.
                if (!string.IsNullOrEmpty(className) && string.Equals(className, "AfxFrameOrView140u", StringComparison.Ordinal))
                {
                    return hwnd;
                }

                hwnd = NativeMethods.GetParent(hwnd);
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Converts a client pixel of the active sheet view into sheet coordinates.
        /// </summary>
        internal static XYZ GetSheetPointFromClientCoordinates(this View view3D, int clientX, int clientY)
        {
            var (scaleX, scaleY, minPoint, maxPoint) = CalculateSheetViewScreenScales(view3D);
            var x = minPoint.X + clientX / scaleX;
            var y = maxPoint.Y - clientY / scaleY;
            return new XYZ(x, y, 0.0);
        }

        /// <summary>
        /// Gets the model point under the comment icon after a sheet-view panning operation.
        /// </summary>
        internal static XYZ ProjectSheetClientPointToModel(this View view3D, Viewport viewport, int clientX, int clientY, XYZ originalModelPosition)
        {
            var projectTransform = view3D.GetModelToProjectionTransforms()[0].GetModelToProjectionTransform();
            var originalProjectedPoint = projectTransform.OfPoint(originalModelPosition);
            var cameraPosition = GetSheetPointFromClientCoordinates(view3D, clientX, clientY);
            var viewportCenter = viewport.GetBoxCenter();
            var viewOutline = view3D.Outline;
            var outlineCenterX = (viewOutline.Min.U + viewOutline.Max.U) / 2.0;
            var outlineCenterY = (viewOutline.Min.V + viewOutline.Max.V) / 2.0;

            // Pan math: cameraPosition - sheetCenter = projectedPointAfterCamera - outlineCenter.
            // Solving result: projectedPointAfterCamera = cameraPosition - sheetCenter + outlineCenter.
            var projectedPointAfterCameraX = cameraPosition.X - viewportCenter.X + outlineCenterX;
            var projectedPointAfterCameraY = cameraPosition.Y - viewportCenter.Y + outlineCenterY;
            var projectedPointAfterCamera = new XYZ(
                projectedPointAfterCameraX,
                projectedPointAfterCameraY,
                originalProjectedPoint.Z);

            return projectTransform.Inverse.OfPoint(projectedPointAfterCamera);
        }

        internal static bool IsOverCommentIcon(this Rectangle iconBounds, int clientX, int clientY)
        {
            // The editor hit area is the upper-right quadrant of the icon.
            var quadWidth = (int)Math.Round(iconBounds.Width * CommentIconEditorHotZoneFraction);
            var quadHeight = (int)Math.Round(iconBounds.Height * CommentIconEditorHotZoneFraction);
            var editorLeft = iconBounds.Right - quadWidth;
            var editorTop = iconBounds.Top;
            var editorRect = new Rectangle(editorLeft, editorTop, quadWidth, quadHeight);
            // Rectangle.Contains excludes the right and bottom edges.
            return editorRect.Contains(clientX, clientY);
        }

        /// <summary>
        /// DPI used for sheet-preview export resolution.
        /// </summary>
        internal static double ToDpi(this SheetResolution resolution)
        {
            return resolution switch
            {
                SheetResolution.DPI_72 => 72d,
                SheetResolution.DPI_300 => 300d,
                _ => 150d,
            };
        }
    }
}
