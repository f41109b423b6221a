namespace Almetia.UserManagement.Common.Model;

/// <summary>
/// How a user came to the product: signed up on their own, or invited as an organization member
/// or as a project guest.
/// </summary>
public enum SignupType
{
    Signup = 0,
    InvitedMember = 1,
    InvitedGuest = 2,
}
