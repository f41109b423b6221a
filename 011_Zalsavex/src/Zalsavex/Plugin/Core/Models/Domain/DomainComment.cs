namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A comment or a reply. A root comment points at a location (TargetPoint) or an object
/// (TargetObjectId) and may keep the camera it was written from; a reply's ParentObjectId is its
/// root comment. Status holds a DomainCommentStatus name.
/// </summary>
public class DomainComment : DomainObject
{
    public string Content { get; set; } = string.Empty;

    public string? Status { get; set; }

    public DomainPoint3D? TargetPoint { get; set; }

    public Guid? TargetObjectId { get; set; }

    /// <summary>
    /// Display name of the author, kept when no full user is known.
    /// </summary>
    public string? CreatedBy { get; set; }

    public string? ModifiedBy { get; set; }

    public double[]? CameraTransformationMatrix { get; set; }

    public DomainPoint3D? CameraTarget { get; set; }

    public DomainUnit? CameraTargetUnit { get; set; }

    /// <summary>
    /// "ortho" or "perspective".
    /// </summary>
    public string? CameraProjectionType { get; set; }

    public double? CameraFieldOfViewDegrees { get; set; }

    public double? CameraZoom { get; set; }

    public double? CameraAspect { get; set; }

    public double? CameraNear { get; set; }

    public double? CameraFar { get; set; }

    public double? CameraLeft { get; set; }

    public double? CameraRight { get; set; }

    public double? CameraBottom { get; set; }

    public double? CameraTop { get; set; }
}
