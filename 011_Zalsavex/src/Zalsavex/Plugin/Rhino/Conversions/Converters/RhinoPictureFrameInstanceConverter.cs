using System.Drawing;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Zalsavex.Plugin.Rhino.Conversions.Pending;
using Rhino;
using Rhino.Geometry;

namespace Zalsavex.Plugin.Rhino.Conversions.Converters;

/// <summary>
/// Represents a converter responsible for converting pending picture frames conversions into domain assets.
/// </summary>
public class RhinoPictureFrameInstanceConverter : IObjectConverter
{
    private const string ImageType = "Image";

    /// <summary>
    /// Evaluates if the conversion object can be converted by this class.
    /// </summary>
    /// <param name="pendingConversion"></param>
    /// <returns></returns>
    public bool CanConvert(IPendingConversion pendingConversion)
    {
        pendingConversion.ThrowIfNull(nameof(pendingConversion));
        return pendingConversion.IsType<RhinoPictureFrameInstanceConversion>();
    }

    /// <summary>
    /// Converts the pending conversion object into a domain object, raising an exception if not possible.
    /// </summary>
    /// <param name="pendingConversion"></param>
    /// <returns></returns>
    /// <exception cref="ConversionException"></exception>
    public IConversionResult Convert(IPendingConversion pendingConversion)
    {
        var pictureFrameConversion = (RhinoPictureFrameInstanceConversion)pendingConversion;
        // Only a Brep with exactly one face can be placed; anything else is reported as empty
        // geometry.
        if (pictureFrameConversion.Geometry is not Brep brep || brep.Faces.Count != 1)
        {
            throw new EmptyGeometryException(pendingConversion.InternalId);
        }

        var brepFace = brep.Faces[0];
        brepFace.GetSurfaceSize(out double surfaceWidth, out double surfaceHeight);
        var scale = pictureFrameConversion.ConversionOptions.Units.ToAlmetiaScale;

        // The plane is taken at the surface point nearest the bounding-box center, so the
        // placement origin sits at the middle of the face.
        Point3d faceCenter = brep.GetBoundingBox(accurate: true).Center;
        brepFace.UnderlyingSurface().ClosestPoint(faceCenter, out double u, out double v);
        brepFace.FrameAt(u, v, out Plane plane);
        // The plane is flipped for a reversed face so the image faces the same way as the Brep
        // face.
        if (brepFace.OrientationIsReversed)
        {
            plane.Flip();
            (surfaceWidth, surfaceHeight) = (surfaceHeight, surfaceWidth);
        }

        var transform = Transform.ChangeBasis(plane, Plane.WorldXY);

        // Zalsavex 2 passes the scaled surface size as placement size;
        // the legacy picture frame stretches the image to the placed surface.
        double? placementWidth = null;
        double? placementHeight = null;
        if (pictureFrameConversion.ConversionOptions.IsZalsavex2)
        {
            placementWidth = surfaceWidth * scale;
            placementHeight = surfaceHeight * scale;
        }
        else
        {
            // The image is read from disk here only for its pixel size, which drives the stretch.
            Size imagePixels = ImageExtensions.GetImageSizeByPath(pictureFrameConversion.ImagePath);

            // Legacy stretch ratio between the surface size and the image size,
            // taken as texture pixels / 10 in inches.
            double inchToMeter = RhinoMath.UnitScale(UnitSystem.Inches, UnitSystem.Meters);
            const double ReferenceTexturePixelsPerUnit = 10.0;
            // For example, with the inch-to-meter factor of 0.0254, an image 1000 pixels wide
            // gives 100 inches, or 2.54 m.
            double imageWidthMeters = inchToMeter * (imagePixels.Width / ReferenceTexturePixelsPerUnit);
            double imageHeightMeters = inchToMeter * (imagePixels.Height / ReferenceTexturePixelsPerUnit);

            double scaleX = surfaceWidth / imageWidthMeters * scale;
            double scaleY = surfaceHeight / imageHeightMeters * scale;

            // The stretch is applied in plane-local XY before the change of basis, and Z keeps a
            // scale of 1.
            transform *= Transform.Scale(Plane.WorldXY, scaleX, scaleY, 1);
        }

        // Only the translation column is scaled into target units; rotation and stretch already
        // carry their own scale.
        transform.M03 *= scale;
        transform.M13 *= scale;
        transform.M23 *= scale;

        var transformMatrixList = transform.TransformToListsAndTranspose();
        var transformationMatrix = new double[16];
        // The matrix is flattened row by row into a 4x4 array; any missing rows or columns stay 0.
        for (var row = 0; row < 4 && row < transformMatrixList.Count; row++)
        {
            IList<double> rowValues = transformMatrixList[row];
            for (var column = 0; column < 4 && column < rowValues.Count; column++)
            {
                transformationMatrix[(row * 4) + column] = rowValues[column];
            }
        }

        var externalProperties = pictureFrameConversion.RhinoObjectId.GetExternalProperties(pictureFrameConversion.Hash);
        if (pictureFrameConversion.ConversionOptions.IsZalsavex2)
        {
            // Under Zalsavex 2 the Revit category is cleared for instances, while the asset converter
            // still sets raster images.
            externalProperties.RevitCategoryValue = null;
        }
        var domainObject = new DomainAssetInstance
        {
            ObjectId = pictureFrameConversion.ZalsavexId,
            ReferenceAssetId = pictureFrameConversion.ReferenceAssetId,
            ParentObjectId = pictureFrameConversion.ParentObjectId,
            Name = pictureFrameConversion.Name,
            TransformationMatrix = transformationMatrix,
            PlacementWidth = placementWidth,
            PlacementHeight = placementHeight,
            Properties = pictureFrameConversion.GetProperties(ImageType),
            ExternalProperties = externalProperties,
            SourceProperties = pictureFrameConversion.SourceProperties
        };
        pictureFrameConversion.ConversionOptions.AssignParentModel(domainObject);

        return new ConversionResult(
            orderNumber: pendingConversion.OrderNumber,
            objects: new Core.Collections.DomainObjects(domainObject),
            isDesignAppObject: pendingConversion.IsDesignAppObject,
            changeType: pendingConversion.ChangeType);
    }
}
