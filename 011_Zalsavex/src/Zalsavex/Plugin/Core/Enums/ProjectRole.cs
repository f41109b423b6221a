/*
 * Project roles with explicit numeric values, starting at 5 for Editor.
 */
namespace Zalsavex.Plugin.Core.Enums;

public enum ProjectRole
{
    Editor = 5,
    Reviewer = 6,
    Viewer = 7
}
