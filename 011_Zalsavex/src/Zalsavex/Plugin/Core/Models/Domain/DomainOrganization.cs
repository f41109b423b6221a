/*
 * An organization identified by OrganizationId, whose name defaults to empty.
 */
namespace Zalsavex.Plugin.Core.Models.Domain;

public class DomainOrganization
{
    public Guid OrganizationId { get; set; }

    public string Name { get; set; } = string.Empty;
}
