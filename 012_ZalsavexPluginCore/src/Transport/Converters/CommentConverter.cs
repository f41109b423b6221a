/*
 * Maps comments between the plugin's DomainComment and Almetia's AlmetiaComment in both
 * directions, and a null comment gives null. On the way in, the comment target is flattened into
 * either a point or an object id, and the camera is unpacked into flat nullable fields by the
 * private helpers. On the way out, the target is rebuilt as a Point or an AlmetiaReference. The
 * camera is rebuilt only when a transformation matrix is present, and
 * ApplyAlmetiaCameraFromDomainComment then fills in the projection, zoom and clipping values and
 * supplies defaults for any that are missing.
 */
using System;
using System.Collections.Generic;
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry;
using Almetia.UserManagement.Common.Model;
using DomainComment = Zalsavex.Plugin.Core.Models.Domain.DomainComment;

namespace Zalsavex.Plugin.Core.Transport.Converters;

/// <summary>
/// Converter for converting between domain comment objects and Almetia comment objects.
/// </summary>
public static class CommentConverter
{
    /// <summary>
    /// These are the projection names written to and compared against Camera.ProjectionType, and
    /// comparisons ignore case.
    /// </summary>
    private const string OrthographicProjectionType = "ortho";
    private const string PerspectiveProjectionType = "perspective";
    /// <summary>
    /// Near and far clipping distances are used only when the domain comment carries none.
    /// </summary>
    private const double DefaultCameraNear = 0.1;
    private const double DefaultCameraFar = 50000.0;

    /// <summary>
    /// Converts an Almetia comment object to a domain comment object.
    /// </summary>
    /// <param name="almetiaComment">The Almetia comment object to convert.</param>
    /// <returns>The converted domain comment object.</returns>
    public static DomainComment ToDomain(AlmetiaComment almetiaComment)
    {
        if (almetiaComment == null)
            return null;

        // At most one of these is set: a point target or an object id target.
        Models.Domain.DomainPoint3D? targetPoint = null;
        Guid? targetObjectId = null;

        // Types are checked in order and the first match wins; a target of any other type, or
        // none, leaves both the point and the id null.
        if (almetiaComment.Target != null)
        {
            if (almetiaComment.Target is Point targetPoint3D)
            {
                targetPoint = PointConverter.ToDomain(targetPoint3D);
            }
            else if (almetiaComment.Target is AlmetiaReference objectRef)
            {
                targetObjectId = objectRef.ObjectId;
            }
            else if (almetiaComment.Target is AlmetiaComment targetComment)
            {
                targetObjectId = targetComment.ObjectId;
            }
            else if (almetiaComment.Target is IKnownAlmetiaObject knownTarget)
            {
                targetObjectId = knownTarget.ObjectId;
            }
        }

        // The two helpers return their values through out parameters so the object initializer
        // below can assign every flat camera field directly.
        ToDomainCameraTargetFields(almetiaComment.CameraTarget, out var domainCameraTarget, out var domainCameraTargetUnit);
        ToDomainCameraFields(almetiaComment.Camera,
            out var projectionType,
            out var fovDegrees,
            out var zoom, out var aspect,
            out var near, out var far,
            out var left, out var right,
            out var bottom, out var top);

        // A null Almetia content becomes an empty string. Status is kept as the enum's name
        // string, which ToAlmetia parses back. CreatedBy and ModifiedBy keep only the display
        // names, next to the fully converted users.
        var domainComment = new DomainComment
        {
            ObjectId = almetiaComment.ObjectId,
            ParentObjectId = ((IContainedObject)almetiaComment)?.ContainerId,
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
            CameraTarget = domainCameraTarget,
            CameraTargetUnit = domainCameraTargetUnit,
            CameraProjectionType = projectionType,
            CameraFieldOfViewDegrees = fovDegrees,
            CameraZoom = zoom,
            CameraAspect = aspect,
            CameraNear = near,
            CameraFar = far,
            CameraLeft = left,
            CameraRight = right,
            CameraBottom = bottom,
            CameraTop = top
        };

        return domainComment;
    }

    /// <summary>
    /// Converts a domain comment object to an Almetia comment object.
    /// </summary>
    /// <param name="domainComment">The domain comment object to convert.</param>
    /// <returns>The converted Almetia comment object.</returns>
    public static AlmetiaComment ToAlmetia(DomainComment domainComment)
    {
        if (domainComment == null)
            return null;

        // Convert target to appropriate Almetia type
        IAlmetiaObject targetObject;
        // A point target takes precedence over an object id, and the point is always read as
        // millimetres. With neither set, the target becomes the origin, so a comment whose target
        // was of an unhandled type comes back pointing at 0,0,0.
        if (domainComment.TargetPoint.HasValue)
        {
            targetObject = PointConverter.ToAlmetia(domainComment.TargetPoint.Value, Models.Domain.DomainUnit.Millimeter);
        }
        else if (domainComment.TargetObjectId.HasValue)
        {
            targetObject = new AlmetiaReference(domainComment.TargetObjectId.Value);
        }
        else
        {
            // Default to point at origin
            targetObject = new Point { X = 0, Y = 0, Z = 0 };
        }

        var almetiaComment = new AlmetiaComment
        {
            ObjectId = domainComment.ObjectId,
            Content = domainComment.Content,
            Target = targetObject,
            Properties = domainComment.Properties
        };

        if (almetiaComment is IContainedObject g)
        {
            g.ContainerId = domainComment.ParentObjectId;
        }

        // The parse ignores case, and a status string that does not parse leaves Status at
        // whatever the new comment already holds.
        if (!string.IsNullOrEmpty(domainComment.Status) &&
            Enum.TryParse<CommentStatus>(domainComment.Status, true, out var status))
        {
            almetiaComment.Status = status;
        }

        // A full user wins. When only the display name string is set, a User is built from that
        // name alone with Guid.Empty as its id, so the name survives the round trip but the user's
        // identity does not.
        if (domainComment.CreatedByUser is not null)
        {
            almetiaComment.CreatedByUser = UserConverter.ToAlmetia(domainComment.CreatedByUser);
        }
        else if (!string.IsNullOrEmpty(domainComment.CreatedBy))
        {
            almetiaComment.CreatedByUser = new User(Guid.Empty, string.Empty)
            {
                CustomDisplayName = domainComment.CreatedBy
            };
        }

        if (domainComment.ModifiedByUser is not null)
        {
            almetiaComment.ModifiedByUser = UserConverter.ToAlmetia(domainComment.ModifiedByUser);
        }
        else if (!string.IsNullOrEmpty(domainComment.ModifiedBy))
        {
            almetiaComment.ModifiedByUser = new User(Guid.Empty, string.Empty)
            {
                CustomDisplayName = domainComment.ModifiedBy
            };
        }

        almetiaComment.CreatedTimestamp = domainComment.CreatedTimestamp;
        almetiaComment.ModifiedTimestamp = domainComment.ModifiedTimestamp;

        // All camera data depends on a non-empty matrix. Without one, projection, zoom and
        // clipping values from the domain comment are not written at all. The matrix is copied
        // into a new list, so later edits to the domain array do not reach the camera.
        if (domainComment.CameraTransformationMatrix is { Length: > 0 })
        {
            almetiaComment.Camera ??= new Camera();
            almetiaComment.Camera.TransformationMatrix = new List<double>(domainComment.CameraTransformationMatrix);
            ApplyAlmetiaCameraFromDomainComment(almetiaComment.Camera, domainComment);
        }

        // A camera target with no unit is taken as millimetres, just as the comment target is.
        if (domainComment.CameraTarget != null)
        {
            almetiaComment.CameraTarget = PointConverter.ToAlmetia(
                domainComment.CameraTarget.Value,
                domainComment.CameraTargetUnit ?? Models.Domain.DomainUnit.Millimeter);
        }

        return almetiaComment;
    }

    private static double[] ToDomainCameraMatrix(Camera camera)
    {
        // A null camera, a null matrix or an empty matrix all give null rather than an empty
        // array.
        var tm = camera?.TransformationMatrix;
        return tm is { Count: > 0 } ? tm.ToArray() : null;
    }

    private static void ToDomainCameraTargetFields(IAlmetiaObject cameraTarget,
        out Models.Domain.DomainPoint3D? point,
        out Models.Domain.DomainUnit? unit)
    {
        // Only a Point camera target carries a position and unit; any other object yields null for
        // both.
        if (cameraTarget is Point ctPt)
        {
            point = PointConverter.ToDomain(ctPt);
            unit = UnitConverter.ToDomain(ctPt.Unit);
            return;
        }

        point = null;
        unit = null;
    }

    private static void ToDomainCameraFields(Camera camera,
        out string projectionType, out double? fovDegrees,
        out double? zoom, out double? aspect,
        out double? near, out double? far,
        out double? left, out double? right, out double? bottom, out double? top)
    {
        // With no camera, every field comes back null, and ToAlmetia then rebuilds no camera
        // unless a matrix is supplied.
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

        projectionType = string.IsNullOrWhiteSpace(camera.ProjectionType)
            ? null : camera.ProjectionType;
        var isPerspective = IsPerspectiveProjection(projectionType);
        // A blank projection type becomes null. The field of view is kept only for perspective
        // cameras, so an orthographic or untyped camera always reports a null FOV even if
        // Camera.Fov holds a value.
        fovDegrees = isPerspective ? camera.Fov : null;
        zoom = camera.Zoom;
        aspect = camera.Aspect;
        near = camera.Near;
        far = camera.Far;
        left = camera.Left;
        right = camera.Right;
        bottom = camera.Bottom;
        top = camera.Top;
    }

    private static void ApplyAlmetiaCameraFromDomainComment(Camera camera, DomainComment dc)
    {
        var projectionType = dc.CameraProjectionType;
        // This helper is only called with a non-empty matrix, so a blank projection type always
        // turns into "ortho" here. For example, a null type with 16 matrix values yields "ortho",
        // and any field of view given is then ignored.
        if (string.IsNullOrWhiteSpace(projectionType) &&
            dc.CameraTransformationMatrix is { Length: > 0 })
        {
            projectionType = OrthographicProjectionType;
        }

        if (!string.IsNullOrWhiteSpace(projectionType))
        {
            camera.ProjectionType = projectionType;
        }

        // Zoom, near and far always get a value: 1.0, 0.1 and 50000.0 when absent. Aspect and the
        // left, right, bottom and top bounds are set only when present, which leaves the camera's
        // existing values in place.
        camera.Zoom = dc.CameraZoom ?? 1.0;
        if (dc.CameraAspect.HasValue)
        {
            camera.Aspect = dc.CameraAspect.Value;
        }

        if (IsPerspectiveProjection(projectionType) && dc.CameraFieldOfViewDegrees.HasValue) {
            camera.Fov = dc.CameraFieldOfViewDegrees.Value;
        }

        camera.Near = dc.CameraNear ?? DefaultCameraNear;
        camera.Far = dc.CameraFar ?? DefaultCameraFar;

        if (dc.CameraLeft.HasValue)
        {
            camera.Left = dc.CameraLeft.Value;
        }

        if (dc.CameraRight.HasValue)
        {
            camera.Right = dc.CameraRight.Value;
        }

        if (dc.CameraBottom.HasValue)
        {
            camera.Bottom = dc.CameraBottom.Value;
        }

        if (dc.CameraTop.HasValue)
        {
            camera.Top = dc.CameraTop.Value;
        }
    }

    private static bool IsPerspectiveProjection(string projectionType)
    {
        // The comparison is ordinal and ignores case, so "Perspective" matches, while null or
        // whitespace gives false.
        return string.Equals(projectionType, PerspectiveProjectionType, StringComparison.OrdinalIgnoreCase);
    }
}
