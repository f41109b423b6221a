namespace Zalsavex.Plugin.Rhino.Conversions.Converters;

using System;
using System.Drawing;
using Core;
using Core.Conversions.Interfaces;
using Core.Conversions.Results;
using Core.Exceptions;
using Core.Extensions;
using Core.Models.Domain;
using Extensions;
using Pending;
using global::Rhino;
using global::Rhino.Geometry;

/// <summary>
/// Converts a Rhino picture frame instance to a DomainAssetInstance
/// </summary>
public class RhinoPictureFrameInstanceConverter : IObjectConverter
{
    private const string ImageType = "Image";

    /// <inheritdoc />
    public bool CanConvert(IPendingConversion pendingConversion)
    {
        pendingConversion.ThrowIfNull();

        return pendingConversion.IsType<RhinoPictureFrameInstanceConversion>();
    }

    /// <inheritdoc />
    public IConversionResult Convert(IPendingConversion pendingConversion)
    {
        // fail early with input validation - this is for fault tolerance

        // we want to convert the picture face to a plane oriented relative to the xy plane
        // and we want to scale it
        var pictureFrameInstanceConversion = (RhinoPictureFrameInstanceConversion)pendingConversion;
        // Only a Brep with exactly one face is accepted; any other geometry is rejected as empty.
        if (pictureFrameInstanceConversion.Geometry is not Brep { Faces.Count: 1 } brep)
        {
            throw new EmptyGeometryException(pendingConversion.InternalId);
        }

        var brepFace = brep.Faces[0];
        brepFace.GetSurfaceSize(out var width, out var height);
        var modelToWorldScale = pictureFrameInstanceConversion.ConversionOptions.Units.ToAlmetiaScale;
        // The frame is taken at the face point closest to the bounding-box center, which serves as
        // the placement origin.
        var boundingBoxCenter = brep.GetBoundingBox(accurate: true).Center;
        brepFace.UnderlyingSurface()
                .ClosestPoint(boundingBoxCenter, out var u, out var v);
        brepFace.FrameAt(u, v, out var unscaledPlane);

        // compute the orientation of the unscaled plane
        if (brepFace.OrientationIsReversed)
        {
            // Flipping keeps the plane normal matching the visible side of a reversed face.
            unscaledPlane.Flip();
            (width, height) = (height, width);
        }

        // get the transform that maps the unscaled plane to the xy plane
        // in other words, the orientation
        var basisTransformation = Transform.ChangeBasis(unscaledPlane, Plane.WorldXY);

        // Zalsavex 2 AssetInstances carry the quad size themselves; Zalsavex 1 keeps the
        // native picture dimensions and scales the geometry instead.
        double? placementWidth = null;
        double? placementHeight = null;

        if (pictureFrameInstanceConversion.ConversionOptions.IsZalsavex2)
        {
            // Zalsavex 2 sends the face size in target units. For example, a 2 x 1 face with a scale
            // of 0.001 gives 0.002 x 0.001.
            placementWidth = width * modelToWorldScale;
            placementHeight = height * modelToWorldScale;
        }
        else
        {
            var imageSize = pictureFrameInstanceConversion.ImagePath.GetImageSizeByPath();

            // width of the bitmap in meters, assuming 10 pixels per inch
            var position = RhinoMath.UnitScale(UnitSystem.Inches, UnitSystem.Meters) * (imageSize.Width / 10.0);

            // height of the bitmap in meters, assuming 10 pixels per inch
            var portSize  = RhinoMath.UnitScale(UnitSystem.Inches, UnitSystem.Meters) * (imageSize.Height / 10.0);

            // adjust the plane's XY extents so that the plane matches that of the picture's original size
            var widthScale = width / position * modelToWorldScale;
            // For Zalsavex 1 the image keeps its native size, so the scale is the ratio of face size
            // to image size. For example, a 100-pixel-wide image is 10 in (0.254 m), so a
            // 0.508-wide face at scale 1 gives a width scale of 2.
            var heightScale = height / portSize * modelToWorldScale;

            // we want a transform that pre-scales and then reorients -
            // meaning XY scaling, then transform from world to unscaled plane
            basisTransformation *= Transform.Scale(Plane.WorldXY, widthScale, heightScale, 1.0);
        }

        var basis = basisTransformation;
        // Only the translation column is unit-scaled; rotation and the Zalsavex 1 size scale are
        // already correct.
        basis.M03 *= modelToWorldScale;
        basis.M13 *= modelToWorldScale;
        basis.M23 *= modelToWorldScale;

        var transformRows = basis.TransformToListsAndTranspose();
        var transformNumbers = new double[16];

        // The bounds checks leave unfilled entries at zero if the transposed lists are shorter
        // than 4 x 4.
        for (var rowIndex = 0; rowIndex < 4 && rowIndex < transformRows.Count; rowIndex++)
        {
            var row = transformRows[rowIndex];

            for (var valueIndex = 0; valueIndex < 4 && valueIndex < row.Count; valueIndex++)
            {
                // The matrix is flattened row by row from the transposed lists into 16 values.
                transformNumbers[rowIndex * 4 + valueIndex] = row[valueIndex];
            }
        }

        // AssetInstances aren't categorized as picture frames; keep the category for Zalsavex 1.
        var externalProperties = pictureFrameInstanceConversion.RhinoObjectId.GetExternalProperties(pictureFrameInstanceConversion.Hash);
        if (pictureFrameInstanceConversion.ConversionOptions.IsZalsavex2)
        {
            // Zalsavex 2 instances carry no category; the category stays only for Zalsavex 1.
            externalProperties.RevitCategoryValue = null;
        }

        var domainAssetInstance = new DomainAssetInstance
        {
            ObjectId = pictureFrameInstanceConversion.ZalsavexId,
            ReferenceAssetId = pictureFrameInstanceConversion.ReferenceAssetId,
            ParentObjectId = pictureFrameInstanceConversion.ParentObjectId,
            Name = pictureFrameInstanceConversion.Name,
            TransformationMatrix = transformNumbers,
            PlacementWidth = placementWidth,
            PlacementHeight = placementHeight,
            Properties = pictureFrameInstanceConversion.GetProperties(ImageType),
            ExternalProperties = externalProperties,
            SourceProperties = pictureFrameInstanceConversion.SourceProperties
        };
        
        pictureFrameInstanceConversion.ConversionOptions.AssignParentModel(domainAssetInstance);

        return new ConversionResult(pendingConversion.OrderNumber, [domainAssetInstance], pendingConversion.IsDesignAppObject, pendingConversion.ChangeType);
    }
}
