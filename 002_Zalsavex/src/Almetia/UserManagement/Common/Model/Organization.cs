/*
 * Core model of an organization; the constructor sets identity, name and creation details, and
 * every property stays settable afterwards.
 */
using System;
using System.Text.Json.Serialization;

namespace Almetia.UserManagement.Common.Model;

public class Organization
{
    public Organization(Guid organizationId, string name, DateTime? createdAt, string createdBy)
    {
        OrganizationId = organizationId;
        Name = name;
        CreatedAt = createdAt;
        CreatedBy = createdBy;
    }
    
    public Guid OrganizationId { get; set; }

    public string Name { get; set; }
    
    /// <summary>
    /// When set, OrganizationConverter writes this user's display name instead of CreatedBy;
    /// ModifiedByUser does the same for ModifiedBy.
    /// </summary>
    public User CreatedByUser { get; set; }

    public User ModifiedByUser { get; set; }

    public DateTime? CreatedAt { get; set; }

    public string CreatedBy { get; set; }

    public DateTime? ModifiedAt { get; set; }

    public string ModifiedBy { get; set; }
}
