/*
 * Places an existing image asset on a single-face Brep. Convert reads the face size and the image
 * size, derives x and y scale factors, and builds a transform from a frame on the face. It returns
 * an asset instance that references the asset by ReferenceAssetId. CanConvert accepts only
 * RhinoPictureFrameInstanceConversion.
 */
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Zalsavex.Plugin.Rhino.Conversions.Pending;
using Rhino;
using Rhino.Geometry;
using System.ComponentModel.Composition;

namespace Zalsavex.Plugin.Rhino.Conversions.Converters
{
    /// <summary>
    /// Defines the <see cref="RhinoPictureFrameInstanceConverter" />.
    /// </summary>
    [Export(typeof(IObjectConverter))]
    public class RhinoPictureFrameInstanceConverter : IObjectConverter
    {
        /// <inheritdoc/>
        public bool CanConvert(IPendingConversion pendingConversion)
        {
            pendingConversion.ThrowIfNull(nameof(pendingConversion));

            return pendingConversion.IsType<RhinoPictureFrameInstanceConversion>();
        }

        /// <inheritdoc/>
        public IConversionResult Convert(IPendingConversion pendingConversion)
        {
            var pendingRhinoPictureFrameInstanceConversion = (RhinoPictureFrameInstanceConversion)pendingConversion;

            // Only a Brep with exactly one face can be placed. Any other geometry, or a Brep with
            // zero or several faces, is reported as empty geometry.
            if (pendingRhinoPictureFrameInstanceConversion.Geometry is not Brep brep ||
                brep.Faces.Count != 1)
            {
                throw new EmptyGeometryException(pendingConversion.InternalId);
            }

            var imageSize = pendingRhinoPictureFrameInstanceConversion.ImagePath.GetImageSizeByPath();
            var surface = brep.Faces[0];
            surface.GetSurfaceSize(out var width, out var height);

            // UnitScale(Inches, Meters) is 0.0254, and it is multiplied by a tenth of the image
            // size. For example, an image 1000 wide gives 0.0254 * 100 = 2.54.
            var imageInMilliMeters =
                RhinoMath.UnitScale(UnitSystem.Inches, UnitSystem.Meters);
            var imageWidthInMilliMeters = imageInMilliMeters * (imageSize.Width / 10d);
            var imageHeightInMilliMeters = imageInMilliMeters * (imageSize.Height / 10d);
            var scale = pendingRhinoPictureFrameInstanceConversion.ConversionOptions.Units.ToAlmetiaScale;
            // Each factor divides the face size by that image value and applies the unit scale. A
            // face 5.08 wide with a scale of 1 gives an xScale of 2, and Z stays at 1.
            var xScale = (width / imageWidthInMilliMeters) * scale;
            var yScale = (height / imageHeightInMilliMeters) * scale;
            const double zScale = 1d;

            // The frame is taken at the face point closest to the Brep's bounding box center,
            // which anchors the instance near the middle of the face.
            surface.UnderlyingSurface().ClosestPoint(brep.GetBoundingBox(true).Center, out var u, out var v);
            surface.FrameAt(u, v, out var frame);

            // For a reversed face the frame is flipped, and width and height swap places in the
            // two scale factors.
            if (surface.OrientationIsReversed)
            {
                frame.Flip();
                xScale = (height / imageWidthInMilliMeters) * scale;
                yScale = (width / imageHeightInMilliMeters) * scale;
            }

            var transform = Transform.ChangeBasis(frame, Plane.WorldXY);
            var scaleTransform = Transform.Scale(Plane.WorldXY, xScale, yScale, zScale);
            // Because the result is the basis change times the scale, a point is scaled first and
            // then passed through the basis change between the face frame and world XY.
            transform *= scaleTransform;

            // Only the translation column gets the unit scale here, because the rotation and scale
            // part already carries it through xScale and yScale.
            transform.M03 *= scale;
            transform.M13 *= scale;
            transform.M23 *= scale;

            // The matrix is stored transposed as nested lists. The external and source properties
            // are keyed on the Rhino object, not on the referenced asset.
            return new ConversionResult(
                pendingConversion.OrderNumber,
                new ExternalAssetInstance
                {
                  Asset = new AlmetiaReference()
                  {
                      ObjectId = pendingRhinoPictureFrameInstanceConversion.ReferenceAssetId,
                  },
                  ParentObjectId = pendingRhinoPictureFrameInstanceConversion.ParentObjectId,
                  Name = pendingRhinoPictureFrameInstanceConversion.Name,
                  Transform = new Almetia.Core.Model.Math.Transform
                  {
                      TransformMatrix = transform.TransformToListsAndTranspose(),
                  },
                  Properties = pendingRhinoPictureFrameInstanceConversion.Properties,
                  ExternalProperties = pendingRhinoPictureFrameInstanceConversion.ObjectId.GetExternalProperties(pendingRhinoPictureFrameInstanceConversion.Hash),
                  SourceProperties = SourcePropertiesProvider.CreateSourceProperties(
                      pendingRhinoPictureFrameInstanceConversion.ExternalId,
                      pendingRhinoPictureFrameInstanceConversion.ExternalIdType),
                },
                pendingConversion.IsDesignAppObject,
                pendingConversion.ChangeType);
        }
    }
}
