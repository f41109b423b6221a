/*
 * Organization invitation metadata, selected on the wire by "$type": "Organization".
 */
namespace Almetia.UserManagement.Common.Serialization.Json.Model;

public class OrganizationInvitationMetadata : InvitationMetadata
{
}
