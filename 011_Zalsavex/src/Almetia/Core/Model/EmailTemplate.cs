/*
 * Names the email templates with implicit values from 0, so inserting or reordering members shifts
 * the number of each later one.
 */
namespace Almetia.Core.Model
{
    public enum EmailTemplate
    {
        ProjectInvitationTemplate,
        OrganizationInvitationTemplate,
        OrganizationAndProjectInvitationTemplate,
        AcceptedInvitationTemplate,
        ServiceChangedTemplate,
        ProjectAccessRequestInvitationTemplate,
        CommentMentionTemplate,
        SubscriptionCancelledTemplate,
        SubscriptionReactivatedTemplate
    }
}
