namespace Zalsavex.AccountManagement.Common.Model;

// Life-cycle state of an account; None when not set.
public enum AccountStatus
{
    None = 0,
    Active = 1,
}
