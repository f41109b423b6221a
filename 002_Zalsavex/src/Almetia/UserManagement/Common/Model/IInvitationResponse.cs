using System;
using Almetia.UserManagement.Common.Serialization.Json.Model;

namespace Almetia.UserManagement.Common.Model
{
    /// <summary>
    /// Represents the response from an invitation object to accept invitation 
    /// </summary>
    public interface IInvitationResponse
    {
        /// <summary>
        /// Carries only the id. The serialization interface of the same name also exposes
        /// InvitationType.
        /// </summary>
        Guid InvitationId { get; }
    }
}
