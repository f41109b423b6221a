namespace Zalsavex.AccountManagement.Common.Model;

// Life-cycle state of an organization; None when not set.
public enum OrganizationStatus
{
    None = 0,
    Active = 1,
}
