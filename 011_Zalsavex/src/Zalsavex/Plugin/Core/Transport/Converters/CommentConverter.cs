/*
 * Converts comments between the Almetia model and the domain model: the target, author and editor,
 * status, and saved camera. Going to the domain, helper methods flatten the Almetia camera and
 * camera target into separate nullable fields on DomainComment. Going back, those fields are
 * rebuilt into a Camera only when a non-empty transformation matrix is present. Absent camera
 * values are filled with defaults on the way to Almetia (zoom 1.0, near 0.1, far 50000), so a
 * round trip can add values the source did not have.
 */
using System;
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.Converters;

/// <summary>
/// Converters between domain model and Almetia model for Comment
/// </summary>
public static class CommentConverter
{
    
    /// <summary>
    /// Projection type written when a comment has a camera matrix but no projection type.
    /// </summary>
    private const string OrthographicProjectionType = "ortho";
    /// <summary>
    /// Compared case-insensitively by IsPerspectiveProjection. A field of view is carried in either
    /// direction only for this projection.
    /// </summary>
    private const string PerspectiveProjectionType = "perspective";
    /// <summary>
    /// Near and far clip distances used when the domain comment gives none.
    /// </summary>
    private const double DefaultCameraNear = 0.1;
    private const double DefaultCameraFar = 50000.0;
    /// <summary>
    /// Converts an AlmetiaComment to a DomainComment
    /// </summary>
    public static DomainComment? ToDomain(Almetia.Core.Model.AlmetiaComment? almetiaComment)
    {
        if (almetiaComment == null)
        {
            return null;
        }

        // Handle target conversion - Comment can be attached to different object types
        Models.Domain.DomainPoint3D? targetPoint = null;
        Guid? targetObjectId = null;

        if (almetiaComment.Target != null)
        {
            // Order matters: Point and AlmetiaReference are checked before the broader
            // IKnownAlmetiaObject, and a target of any other type leaves both point and object id
            // null.
            switch (almetiaComment.Target)
            {
                case Almetia.Core.Model.Geometry.Point point:
                    targetPoint = PointConverter.ToDomain(point);
                    break;
                case Almetia.Core.Model.AlmetiaReference reference:
                    targetObjectId = reference.ObjectId;
                    break;
                case Almetia.Core.Model.AlmetiaComment comment:
                    targetObjectId = comment.ObjectId; // Reply to another comment
                    break;
                case Almetia.Core.Model.IKnownAlmetiaObject knownObj:
                    targetObjectId = knownObj.ObjectId; // Any known Almetia object
                    break;
            }
        }

        // Both helpers set every out value to null when their source is absent, so a comment
        // without camera data yields all-null camera fields.
        ToDomainCameraTargetFields(almetiaComment.CameraTarget, out Models.Domain.DomainPoint3D? cameraTargetPoint, out Models.Domain.DomainUnit? cameraTargetUnit);
        ToDomainCameraFields(
            almetiaComment.Camera,
            out string? cameraProjectionType,
            out double? cameraFovDegrees,
            out double? cameraZoom,
            out double? cameraAspect,
            out double? cameraNear,
            out double? cameraFar,
            out double? cameraLeft,
            out double? cameraRight,
            out double? cameraBottom,
            out double? cameraTop);

        // ParentObjectId stays null unless the Almetia comment implements IContainedObject. Status
        // is stored as the enum's name text, which ToAlmetia parses back. CreatedBy and ModifiedBy
        // keep only the user's display name.
        return new DomainComment
        {
            ObjectId = almetiaComment.ObjectId,
            ParentObjectId = (almetiaComment as Almetia.Core.Model.IContainedObject)?.ContainerId, // Comments are contained within parent objects
            Content = almetiaComment.Content ?? string.Empty,
            TargetPoint = targetPoint,
            TargetObjectId = targetObjectId,
            Status = almetiaComment.Status?.ToString(),
            CreatedBy = almetiaComment.CreatedByUser?.CustomDisplayName,
            CreatedByUser = UserConverter.ToDomain(almetiaComment.CreatedByUser),
            CreatedTimestamp = almetiaComment.CreatedTimestamp,
            ModifiedBy = almetiaComment.ModifiedByUser?.CustomDisplayName,
            ModifiedByUser = UserConverter.ToDomain(almetiaComment.ModifiedByUser),
            ModifiedTimestamp = almetiaComment.ModifiedTimestamp,
            Properties = almetiaComment.Properties,
            CameraTransformationMatrix = ToDomainCameraMatrix(almetiaComment.Camera),
            CameraTarget = cameraTargetPoint,
            CameraTargetUnit = cameraTargetUnit,
            CameraProjectionType = cameraProjectionType,
            CameraFieldOfViewDegrees = cameraFovDegrees,
            CameraZoom = cameraZoom,
            CameraAspect = cameraAspect,
            CameraNear = cameraNear,
            CameraFar = cameraFar,
            CameraLeft = cameraLeft,
            CameraRight = cameraRight,
            CameraBottom = cameraBottom,
            CameraTop = cameraTop
        };
    }

    /// <summary>
    /// Converts a DomainComment to an AlmetiaComment
    /// </summary>
    public static Almetia.Core.Model.AlmetiaComment? ToAlmetia(DomainComment? domainComment)
    {
        if (domainComment == null)
            return null;

        // Convert target point/reference from domain to Almetia
        Almetia.Core.Model.IAlmetiaObject target;
        // A target point wins over a target object id. With neither, the comment is anchored at
        // the origin, so a comment whose Almetia target was of an unrecognized type comes back
        // pointing at (0, 0, 0). The point is converted with DomainUnit.None, so no unit travels
        // with it.
        if (domainComment.TargetPoint != null)
        {
            // Comment is attached to a Point3D
            target = PointConverter.ToAlmetia(
                domainComment.TargetPoint.Value,
                Models.Domain.DomainUnit.None);
        }
        else if (domainComment.TargetObjectId != null)
        {
            // Comment is attached to another Almetia object (generic reference)
            target = new Almetia.Core.Model.AlmetiaReference(domainComment.TargetObjectId.Value);
        }
        else
        {
            // Default to point at origin
            target = new Almetia.Core.Model.Geometry.Point { X = 0, Y = 0, Z = 0 };
        }

        var comment = new Almetia.Core.Model.AlmetiaComment
        {
            ObjectId = domainComment.ObjectId,
            Content = domainComment.Content,
            Target = target,
            Properties = domainComment.Properties
        };

        // AlmetiaComment may be a child of another object - set container id
        if (comment is Almetia.Core.Model.IContainedObject almetiaParentObject)
        {
            // Assigned even when ParentObjectId is null, which leaves the Almetia comment without
            // a container.
            almetiaParentObject.ContainerId = domainComment.ParentObjectId;
        }

        // Status is matched case-insensitively to CommentStatus; an unknown or empty text leaves
        // the Almetia status unset rather than failing.
        if (!string.IsNullOrEmpty(domainComment.Status) &&
            System.Enum.TryParse<Almetia.Core.Model.CommentStatus>(domainComment.Status, true, out var parsedStatus))
        {
            comment.Status = parsedStatus;
        }

        // A full user object takes precedence. With only a display name, a placeholder user with
        // no real id is built just to carry that name, and the same holds for the modifier below.
        if (domainComment.CreatedByUser != null)
            comment.CreatedByUser = UserConverter.ToAlmetia(domainComment.CreatedByUser);
        else if (!string.IsNullOrEmpty(domainComment.CreatedBy))
            comment.CreatedByUser = new Almetia.UserManagement.Common.Model.User(Guid.Empty, string.Empty) { CustomDisplayName = domainComment.CreatedBy };

        if (domainComment.ModifiedByUser != null)
            comment.ModifiedByUser = UserConverter.ToAlmetia(domainComment.ModifiedByUser);
        else if (!string.IsNullOrEmpty(domainComment.ModifiedBy))
            comment.ModifiedByUser = new Almetia.UserManagement.Common.Model.User(Guid.Empty, string.Empty) { CustomDisplayName = domainComment.ModifiedBy };

        comment.CreatedTimestamp = domainComment.CreatedTimestamp;
        comment.ModifiedTimestamp = domainComment.ModifiedTimestamp;

        // The camera is built only for a non-empty matrix, so zoom, projection and the other
        // camera fields are dropped when the matrix is missing. The matrix is copied into a new
        // list, so later edits to the domain array do not reach the Almetia camera.
        if (domainComment.CameraTransformationMatrix is { Length: > 0 })
        {
            comment.Camera ??= new Almetia.Core.Model.Camera();
            comment.Camera.TransformationMatrix = new List<double>(domainComment.CameraTransformationMatrix);
            ApplyAlmetiaCameraFromDomainComment(comment.Camera, domainComment);
        }
        // A missing unit falls back to DomainUnit.None. The camera target is written independently
        // of whether a camera was built.
        if (domainComment.CameraTarget != null)
        {
            var unit = domainComment.CameraTargetUnit ?? Models.Domain.DomainUnit.None;
            comment.CameraTarget = PointConverter.ToAlmetia(domainComment.CameraTarget.Value, unit);
        }

        return comment;
    }

    /// <summary>
    /// Returns a fresh array copy of the matrix, so the domain comment does not share the Almetia
    /// list.
    /// </summary>
    private static double[]? ToDomainCameraMatrix(Almetia.Core.Model.Camera? camera)
    {
        var matrix = camera?.TransformationMatrix;
        // An empty matrix is reported as null, matching ToAlmetia, which writes a camera only for a
        // non-empty matrix.
        if (matrix == null || matrix.Count == 0)
        {
            return null;
        }

        return matrix.ToArray();
    }

    /// <summary>
    /// Only a Point camera target is recognized. Any other object type yields a null point and
    /// unit, so such a target does not reach the domain comment.
    /// </summary>
    private static void ToDomainCameraTargetFields(
        Almetia.Core.Model.IAlmetiaObject? cameraTarget,
        out Models.Domain.DomainPoint3D? point,
        out Models.Domain.DomainUnit? unit)
    {
        if (cameraTarget is Almetia.Core.Model.Geometry.Point ap)
        {
            point = PointConverter.ToDomain(ap);
            unit = UnitConverter.ToDomain(ap.Unit);
        }
        else
        {
            point = null;
            unit = null;
        }
    }

    private static void ToDomainCameraFields(
        Almetia.Core.Model.Camera? camera,
        out string? projectionType,
        out double? fovDegrees,
        out double? zoom,
        out double? aspect,
        out double? near,
        out double? far,
        out double? left,
        out double? right,
        out double? bottom,
        out double? top)
    {
        if (camera == null)
        {
            projectionType = null;
            fovDegrees = null;
            zoom = null;
            aspect = null;
            near = null;
            far = null;
            left = null;
            right = null;
            bottom = null;
            top = null;
            return;
        }

        // A blank or whitespace projection type is normalized to null.
        projectionType = string.IsNullOrWhiteSpace(camera.ProjectionType) ? null : camera.ProjectionType;
        // Field of view is kept only for perspective. For orthographic, unknown or missing
        // projection types it is null even if the camera holds one.
        if (IsPerspectiveProjection(projectionType))
        {
            fovDegrees = (double?)camera.Fov;
        }
        else
        {
            fovDegrees = null;
        }

        // The remaining values are copied whatever the projection type, so an orthographic camera
        // can still report zoom or aspect.
        zoom = (double?)camera.Zoom;
        aspect = (double?)camera.Aspect;
        near = (double?)camera.Near;
        far = (double?)camera.Far;
        left = (double?)camera.Left;
        right = (double?)camera.Right;
        bottom = (double?)camera.Bottom;
        top = (double?)camera.Top;
    }

    /// <summary>
    /// Example: a domain comment with a matrix and no projection, zoom, near or far gives an
    /// "ortho" camera with zoom 1.0, near 0.1, far 50000, and no field of view set.
    /// </summary>
    private static void ApplyAlmetiaCameraFromDomainComment(Almetia.Core.Model.Camera camera, Models.Domain.DomainComment dc)
    {
        var projectionType = dc.CameraProjectionType;
        // ToAlmetia calls this only with a non-empty matrix, so in practice a blank projection
        // type always becomes orthographic here.
        if (string.IsNullOrWhiteSpace(projectionType) && dc.CameraTransformationMatrix is { Length: > 0 })
        {
            projectionType = OrthographicProjectionType;
        }

        if (!string.IsNullOrWhiteSpace(projectionType))
        {
            camera.ProjectionType = projectionType;
        }

        // Zoom always gets a value, defaulting to 1.0. Aspect and the left, right, bottom and top
        // bounds below are left untouched when null.
        camera.Zoom = dc.CameraZoom ?? 1.0;
        if (dc.CameraAspect != null)
        {
            camera.Aspect = dc.CameraAspect.Value;
        }

        // The case-insensitive comparison means "Perspective" also qualifies. A perspective camera
        // with no domain field of view keeps whatever Fov the Camera already had.
        if (IsPerspectiveProjection(projectionType))
        {
            if (dc.CameraFieldOfViewDegrees != null)
            {
                camera.Fov = dc.CameraFieldOfViewDegrees.Value;
            }
        }

        // Near and far are always written, using the class defaults when the domain comment has
        // none.
        camera.Near = dc.CameraNear ?? DefaultCameraNear;
        camera.Far = dc.CameraFar ?? DefaultCameraFar;

        if (dc.CameraLeft != null)
        {
            camera.Left = dc.CameraLeft.Value;
        }

        if (dc.CameraRight != null)
        {
            camera.Right = dc.CameraRight.Value;
        }

        if (dc.CameraBottom != null)
        {
            camera.Bottom = dc.CameraBottom.Value;
        }

        if (dc.CameraTop != null)
        {
            camera.Top = dc.CameraTop.Value;
        }
    }

    /// <summary>
    /// A null or blank projection type compares unequal, so it counts as not perspective.
    /// </summary>
    private static bool IsPerspectiveProjection(string? projectionType)
    {
        return string.Equals(
            projectionType,
            PerspectiveProjectionType,
            System.StringComparison.OrdinalIgnoreCase);
    }
}
