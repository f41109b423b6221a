/*
 * Request body naming a user by GUID and a role given as a plain integer.
 */
using System;
using System.Text.Json.Serialization;

namespace Almetia.UserManagement.Common.Serialization.Json.Model;

public class GlobalRoleAssignmentRequest
{
    [JsonPropertyName("userId")] public Guid UserId { get; set; }

    [JsonPropertyName("role")] public int Role { get; set; }
}
