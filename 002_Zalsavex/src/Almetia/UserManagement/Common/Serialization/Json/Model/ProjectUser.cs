/*
 * User with integer project relations and a guest flag; UserConverter.Convert<T> leaves both
 * unset.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Almetia.UserManagement.Common.Serialization.Json.Model;

public class ProjectUser : User
{
    [JsonPropertyName("projectRelations")]
    public List<int> ProjectRelations { get; set; }

    [JsonPropertyName("isGuest")]
    public bool IsGuest { get; set; }
}
