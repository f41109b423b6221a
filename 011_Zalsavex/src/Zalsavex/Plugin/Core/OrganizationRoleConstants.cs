/*
 * Integer value for the organization Admin role: 100.
 */
namespace Zalsavex.Plugin.Core;

internal static class OrganizationRoleConstants
{
    public const int Admin = 100;
}
