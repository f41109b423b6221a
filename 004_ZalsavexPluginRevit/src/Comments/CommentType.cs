/*
 * Numbered kinds of comment: two-dimensional, three-dimensional, or partially three-dimensional.
 */
namespace Zalsavex.Plugin.Revit.Comments;

public enum CommentType
{
    TwoD = 0,
    ThreeD = 1,
    PartiallyThreeD = 2,
}
