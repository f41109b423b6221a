namespace Zalsavex.AccountManagement.Common.Model;

// How a service limit's usage count is reset; None means it never resets.
public enum ServiceLimitResetType
{
    None = 0,
}
