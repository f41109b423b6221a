namespace Almetia.UserManagement.Common.Model;

/// <summary>
/// Life-cycle state of a user account; None when not set.
/// </summary>
public enum UserStatus
{
    None = 0,
    Active = 1,
}
