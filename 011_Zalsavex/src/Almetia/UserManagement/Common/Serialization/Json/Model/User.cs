/*
 * JSON user shape and its project, organization and account variants, which add role lists as
 * integers.
 */
namespace Almetia.UserManagement.Common.Serialization.Json.Model;

public class User
{
    public Guid UserGuid { get; set; }
    public string DisplayName { get; set; }
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Country { get; set; }
    public int SignupType { get; set; }

    /// <summary>
    /// Nullable, so the payload can leave the marketing choice unset; UserConverter hands it as is
    /// to CoreUser.GetEmailPreference.
    /// </summary>
    public bool? IsOptInToGeneralMarketingEmail { get; set; }

    public string DeclaredOrganizationName { get; set; }
    public IEnumerable<string> DeclaredDisciplines { get; set; }

    public DateTime? CreatedAt { get; set; }
    public DateTime? LastActive { get; set; }
}

/// <summary>
/// UserConverter fills only the base fields, so callers set ProjectRelations and IsGuest.
/// </summary>
public class ProjectUser : User
{
    public List<int> ProjectRelations { get; set; }

    public bool IsGuest { get; set; }
}

public class OrganizationUser : User
{
    public List<int> OrganizationRoles { get; set; }

    public bool IsGuest { get; set; }
}

public class AccountUser : User
{
    public List<int> AccountRoles { get; set; }
}
