/*
 * Project roles editor, reviewer and viewer, pinned to the explicit values 5, 6 and 7.
 */
namespace Zalsavex.Plugin.Core.Enums
{
    public enum ProjectRole
    {
        Editor = 5,
        Reviewer = 6,
        Viewer = 7,
    }
}
