namespace Zalsavex.Plugin.Core.Domain.Data.Reference;

/// <summary>
/// Shared reference IDs for line-based foundation objects that get representation.
/// These IDs are universal across different apps and line types (walls, pipes, ducts, cable trays).
/// The server doesn't differentiate between line subtypes - all use these same ref IDs.
/// </summary>
public static class LineBasedReferenceIds
{
    /// <summary>Start point of the line.</summary>
    public const uint Start = 1u;

    /// <summary>End point of the line.</summary>
    public const uint End = 2u;

    /// <summary>Vertical center of the line's bounding box.</summary>
    public const uint CenterVertical = 3u;

    /// <summary>Horizontal center of the line's bounding box.</summary>
    public const uint CenterHorizontal = 4u;

    /// <summary>Left face of the line's bounding box.</summary>
    public const uint LeftFace = 5u;

    /// <summary>Right face of the line's bounding box.</summary>
    public const uint RightFace = 6u;

    /// <summary>Top of the line's bounding box.</summary>
    public const uint Top = 7u;

    /// <summary>Bottom of the line's bounding box.</summary>
    public const uint Bottom = 8u;

    // Human-readable names corresponding to each reference ID
    public const string StartName = "start";
    /// <summary>
    /// These names must stay paired with the matching ids above; the server uses the same numbers
    /// for walls, pipes, ducts and cable trays.
    /// </summary>
    public const string EndName = "end";
    public const string CenterVerticalName = "center_vertical";
    public const string CenterHorizontalName = "center_horizontal";
    public const string LeftFaceName = "left_face";
    public const string RightFaceName = "right_face";
    public const string TopName = "top";
    public const string BottomName = "bottom";
}
