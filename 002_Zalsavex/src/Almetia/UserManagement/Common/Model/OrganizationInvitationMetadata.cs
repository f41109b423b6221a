/*
 * Organization-level invitation metadata; it adds nothing to the shared fields.
 */
namespace Almetia.UserManagement.Common.Model;

public class OrganizationInvitationMetadata : InvitationMetadata
{
}
