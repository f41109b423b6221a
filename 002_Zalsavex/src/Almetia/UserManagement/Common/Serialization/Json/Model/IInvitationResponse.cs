/*
 * The JSON-side invitation response, which carries an InvitationType in addition to the id the
 * model-side interface has.
 */
using System;
using Almetia.UserManagement.Common.Model;

namespace Almetia.UserManagement.Common.Serialization.Json.Model
{
    public interface IInvitationResponse
    {
        Guid InvitationId { get; }
        InvitationType InvitationType { get;}
    }
}
