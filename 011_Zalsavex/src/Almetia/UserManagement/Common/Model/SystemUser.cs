/*
 * Fixed IUser with an empty GUID, no CognitoId and an empty display name.
 */
using System;

namespace Almetia.UserManagement.Common.Model;

public sealed class SystemUser : IUser
{
    public Guid UserGuid { get; } = Guid.Empty;
    public Guid? CognitoId { get; } = null;

    public string DisplayName { get; } = "";
}
