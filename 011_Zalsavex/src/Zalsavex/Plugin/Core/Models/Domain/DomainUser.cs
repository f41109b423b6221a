namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A user. DisplayName is the name shown in the UI; FullName is used when it is empty.
/// </summary>
public class DomainUser
{
    public DomainUser(Guid userId, string email)
    {
        UserId = userId;
        Email = email;
    }

    public Guid UserId { get; set; }

    public string Email { get; set; }

    public string? DisplayName { get; set; }

    public string? FullName { get; set; }
}
