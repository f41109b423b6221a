/*
 * Wire form of a user. DisplayName holds the computed name on output; on input, UserConverter
 * keeps it as a custom name only when it differs from the computed one.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetia.UserManagement.Common.Serialization.Json.Model;

public class User
{
    [JsonPropertyName("userGuid")]
    public Guid UserGuid { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; }

    [JsonPropertyName("email")]
    public string Email { get; set; }

    [JsonPropertyName("firstName")]
    public string FirstName { get; set; }

    [JsonPropertyName("lastName")]
    public string LastName { get; set; }
}
