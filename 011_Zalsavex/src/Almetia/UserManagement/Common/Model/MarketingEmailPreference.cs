namespace Almetia.UserManagement.Common.Model;

/// <summary>
/// Whether a user agreed to receive marketing email.
/// </summary>
public enum MarketingEmailPreference
{
    OptOut = 0,
    OptIn = 1,
}
