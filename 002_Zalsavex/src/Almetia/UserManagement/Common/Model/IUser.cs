/*
 * A read-only user identity: a Guid, an optional Cognito id and a display name. The nested
 * FingerPrintType has one member, User = 1.
 */
using System;

namespace Almetia.UserManagement.Common.Model
{
    /// <summary>
    /// Represents a user
    /// </summary>
    public interface IUser
    {
        Guid UserGuid { get; }
        Guid? CognitoId { get; }
        string DisplayName { get; }

        public enum FingerPrintType
        {
            User = 1
        }
    }
}
