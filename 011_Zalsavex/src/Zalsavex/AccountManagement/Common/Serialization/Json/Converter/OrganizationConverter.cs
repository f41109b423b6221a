/*
 * Converts organizations between the JSON model, the create request and the core model. The
 * JSON-to-core overloads build the core object through its constructor and then set Status and
 * DefaultProjectRole. AccountId and the modified fields are not carried into the core object in
 * that direction. The core-to-JSON overload copies all fields and prefers user display names for
 * the audit columns.
 */
using Zalsavex.AccountManagement.Common.Model;
using System;

namespace Zalsavex.AccountManagement.Common.Serialization.Json.Converter
{
    public static class OrganizationConverter
    {
        /// <summary>
        /// The id comes from the separate argument, so any OrganizationId inside jsonOrg is
        /// ignored.
        /// </summary>
        public static Zalsavex.AccountManagement.Common.Model.Organization Convert(Guid organizationId, Model.Organization jsonOrg)
        {
            Zalsavex.AccountManagement.Common.Model.Organization org = new Zalsavex.AccountManagement.Common.Model.Organization(organizationId, jsonOrg.Name, jsonOrg.CreatedAt, jsonOrg.CreatedBy)
            {
                Status = jsonOrg.Status,
                DefaultProjectRole = jsonOrg.DefaultProjectRole
            };

            return org;
        }
        /// <summary>
        /// Unlike the overload above, this one takes the id from the JSON body itself.
        /// </summary>
        public static Zalsavex.AccountManagement.Common.Model.Organization Convert(Zalsavex.AccountManagement.Common.Serialization.Json.Model.Organization jsonOrg)
        {
            Zalsavex.AccountManagement.Common.Model.Organization org = new Zalsavex.AccountManagement.Common.Model.Organization(jsonOrg.OrganizationId, jsonOrg.Name, jsonOrg.CreatedAt, jsonOrg.CreatedBy)
            {
                Status = jsonOrg.Status,
                DefaultProjectRole = jsonOrg.DefaultProjectRole
            };
            return org;
        }

        public static Zalsavex.AccountManagement.Common.Model.Organization Convert(Zalsavex.AccountManagement.Common.Serialization.Json.Rest.OrganizationCreateRequest jsonOrg)
        {
            // Guid.Empty and the null created fields mark a not-yet-stored organization; Status
            // and DefaultProjectRole keep the core type's defaults.
            return new Zalsavex.AccountManagement.Common.Model.Organization(Guid.Empty, jsonOrg.Name, null, null);
        }

        public static Model.Organization Convert(Zalsavex.AccountManagement.Common.Model.Organization commonOrganization)
        {
            // CreatedBy and ModifiedBy use the linked user's DisplayName when that user object is
            // present, otherwise the raw stored value, so they can hold either form.
            Model.Organization org = new Model.Organization()
            {
                OrganizationId = commonOrganization.OrganizationId,
                Name = commonOrganization.Name,
                AccountId = commonOrganization.AccountId,
                CreatedAt = commonOrganization.CreatedAt,
                CreatedBy = commonOrganization.CreatedByUser?.DisplayName ?? commonOrganization.CreatedBy,
                ModifiedBy = commonOrganization.ModifiedByUser?.DisplayName ?? commonOrganization.ModifiedBy,
                ModifiedAt = commonOrganization.ModifiedAt,
                Status = commonOrganization.Status,
                DefaultProjectRole = commonOrganization.DefaultProjectRole
            };

            return org;
        }
    }
}
