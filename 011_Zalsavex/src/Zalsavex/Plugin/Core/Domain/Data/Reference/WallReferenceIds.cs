namespace Zalsavex.Plugin.Core.Domain.Data.Reference;

/// <summary>
/// Centralized constants for wall reference IDs used in representation generation.
/// Reference IDs 1-7 are shared with FamilyInstance elements via line-based representations.
/// Reference IDs 100+ are wall-specific representation references.
/// Must be kept in sync with server definitions.
/// </summary>
public static class WallReferenceIds
{
    // Reference IDs 1-7: Shared with FamilyInstance via AlmetiaCurveReference (points and lines)
    public const uint Start = 1u;
    /// <summary>
    /// Numbering differs from LineBasedReferenceIds from 3 on: here 3 is Center, 4 is LeftFace and
    /// 7 is Bottom, so ids cannot be swapped between the two tables.
    /// </summary>
    public const uint End = 2u;
    public const uint Center = 3u;
    public const uint LeftFace = 4u;
    public const uint RightFace = 5u;
    public const uint Top = 6u;
    public const uint Bottom = 7u;

    // Reference IDs 100+: Wall-specific representation references
    public const uint ExtraFaceStart = 100u;
}
