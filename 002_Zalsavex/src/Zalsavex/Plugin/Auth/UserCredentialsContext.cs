using System.Text.Json.Serialization;

namespace Zalsavex.Plugin.Auth;

/// <summary>
/// Source-generated JSON metadata for <see cref="UserCredentials"/>.
/// </summary>
[JsonSerializable(typeof(UserCredentials))]
public partial class UserCredentialsContext : JsonSerializerContext
{
}
