/*
 * User with integer organization roles and a guest flag; UserConverter.Convert<T> leaves both
 * unset.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Almetia.UserManagement.Common.Serialization.Json.Model;

public class OrganizationUser : User
{

    [JsonPropertyName("organizationRoles")]
    public List<int> OrganizationRoles { get; set; }

    [JsonPropertyName("isGuest")]
    public bool IsGuest { get; set; }
}
