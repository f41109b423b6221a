/*
 * Holds an organization's identity, status, optional link to a billing account and audit data. The
 * constructor sets only the id, name and creation audit fields. Status, AccountId, the user links
 * and DefaultProjectRole keep their defaults until assigned.
 */
using System;
using Almetia.UserManagement.Common.Model;

namespace Zalsavex.AccountManagement.Common.Model;

public class Organization
{
    /// <summary>
    /// Status is not assigned here and keeps the enum's default value until set.
    /// </summary>
    public Organization( Guid organizationId, string? name, DateTime? createdAt, string? createdBy )
    {
        this.OrganizationId = organizationId;
        this.Name = name;
        this.CreatedAt = createdAt;
        this.CreatedBy = createdBy;
    }
    public Guid OrganizationId { get; set; }
    public string? Name { get; set; }

    public OrganizationStatus Status { get; set; }
    
    public Guid? AccountId { get; set; } // this could be null if account is cancelled or never completed initial payment.
    public User? CreatedByUser { get; set; }
    public User? ModifiedByUser { get; set; }
    public DateTime? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
    
    public int? DefaultProjectRole { get; set; }
    
    /// <summary>
    /// Any status other than Active reads as inactive; AccountId is not consulted.
    /// </summary>
    public bool IsOrganizationActive()
    {
        return Status == OrganizationStatus.Active;
    }
}
