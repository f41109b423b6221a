/*
 * Holds organization permission codes as strings, each prefixed ORG: followed by an upper-case
 * action. When searching for a code, use its value, because a few names paraphrase it.
 */
namespace Zalsavex.Plugin.Core;

internal static class OrganizationPermissionConstants
{
    public const string ViewOrg = "ORG:VIEW_ORGANIZATION";
    public const string CreateOrg = "ORG:CREATE_ORGANIZATION";
    public const string RemoveOrg = "ORG:REMOVE_ORGANIZATION";
    public const string PromoteToAdmin = "ORG:PROMOTE_TO_ADMIN";
    public const string AddRemoveUsers = "ORG:ADD_REMOVE_USERS";
    public const string ManageBilling = "ORG:MANAGE_BILLING";
    public const string ConfigureShareDefaults = "ORG:CONFIGURE_SHARE_DEFAULTS";
    public const string AccessLogs = "ORG:ACCESS_LOGS";
    public const string ViewAllOrgUsers = "ORG:VIEW_ALL_ORG_USERS";
    public const string RemoveProjects = "ORG:REMOVE_PROJECTS";
    /// <summary>
    /// CreateProjects holds ORG:ADD_PROJECTS, not a CREATE_ value.
    /// </summary>
    public const string CreateProjects = "ORG:ADD_PROJECTS";
    public const string ViewProjects = "ORG:VIEW_PROJECTS";
    public const string CopyProjectsExternally = "ORG:COPY_PROJECTS_EXTERNALLY";
    public const string EditOrg = "ORG:EDIT_ORG";
}
