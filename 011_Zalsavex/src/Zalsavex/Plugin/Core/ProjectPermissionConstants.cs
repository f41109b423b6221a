/*
 * Holds project permission codes as strings, each prefixed PROJECT: and followed by an upper-case
 * action covering viewing, editing, reviewing, commenting, boards, assets, access and history. The
 * role constants at the end control which roles a user may assign or manage.
 */
namespace Zalsavex.Plugin.Core;

internal static class ProjectPermissionConstants
{
    public const string View = "PROJECT:VIEW";
    public const string Edit = "PROJECT:EDIT";
    public const string Review = "PROJECT:REVIEW";
    public const string ViewBoards = "PROJECT:VIEW_BOARDS";
    public const string Comment = "PROJECT:COMMENT";
    public const string AddEditMarkup = "PROJECT:ADD_EDIT_MARKUP";
    public const string AddEditAssets = "PROJECT:ADD_EDIT_ASSETS";
    public const string AddRemoveBoard = "PROJECT:ADD_REMOVE_BOARD";
    public const string RemoveProject = "PROJECT:REMOVE_PROJECT";
    /// <summary>
    /// The value carries a SHARE_ segment that the constant name omits.
    /// </summary>
    public const string SetBoardAccess = "PROJECT:SHARE_SET_BOARD_ACCESS";
    public const string ManageProjectAccess = "PROJECT:MANAGE_PROJECT_ACCESS";
    public const string AccessHistory = "PROJECT:ACCESS_HISTORY";
    /// <summary>
    /// CanSet* and CanManage* each cover the same four roles: viewer, reviewer, editor and owner.
    /// </summary>
    public const string CanSetRoleViewer = "PROJECT:CAN_SET_ROLE_VIEWER";
    public const string CanSetRoleReviewer = "PROJECT:CAN_SET_ROLE_REVIEWER";
    public const string CanSetRoleEditor = "PROJECT:CAN_SET_ROLE_EDITOR";
    public const string CanSetRoleOwner = "PROJECT:CAN_SET_ROLE_OWNER";
    public const string CanManageRoleViewer = "PROJECT:CAN_MANAGE_ROLE_VIEWER";
    public const string CanManageRoleReviewer = "PROJECT:CAN_MANAGE_ROLE_REVIEWER";
    public const string CanManageRoleEditor = "PROJECT:CAN_MANAGE_ROLE_EDITOR";
    public const string CanManageRoleOwner = "PROJECT:CAN_MANAGE_ROLE_OWNER";
}
