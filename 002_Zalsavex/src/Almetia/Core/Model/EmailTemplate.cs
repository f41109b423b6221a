/*
 * Email template identifiers. Each carries an EnumMember value, a camelCase spelling that
 * attribute-aware serializers write in place of the member name.
 */
using System.Runtime.Serialization;

namespace Almetia.Core.Model
{
    public enum EmailTemplate
    {
        /// <summary>
        /// Members have implicit values 0 to 3 by position, so inserting one shifts every later
        /// number.
        /// </summary>
        [EnumMember(Value = "projectInvitationTemplate")]
        ProjectInvitationTemplate,
        
        [EnumMember(Value = "organizationInvitationTemplate")]
        OrganizationInvitationTemplate,
        
        [EnumMember(Value = "acceptedInvitationTemplate")]
        AcceptedInvitationTemplate,
        
        [EnumMember(Value = "serviceChangedTemplate")]
        ServiceChangedTemplate
    }
}
