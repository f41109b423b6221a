/*
 * Exposes an organization's id, name and audit fields as read-only values, each read live from the
 * wrapped organization. It does not derive from the object wrappers, so it has no ObjectId or
 * property map.
 */
using Zalsavex.AccountManagement.Common.Model;
using System;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexOrganizationWrapper : IZalsavexOrganizationWrapper
    {
        private readonly Organization organization;
        internal Organization Organization => organization;
        /// <summary>
        /// OrganizationId is exposed as Id, and CreatedAt and ModifiedAt appear below under the
        /// timestamp names the other wrappers use.
        /// </summary>
        public Guid Id => organization.OrganizationId;
        public string Name => organization.Name;
        public DateTime? CreatedTimestamp => organization.CreatedAt;
        public DateTime? ModifiedTimestamp => organization.ModifiedAt;
        public string CreatedBy => organization.CreatedBy;
        public string ModifiedBy => organization.ModifiedBy;

        public ZalsavexOrganizationWrapper(Organization organization)
        {
            this.organization = organization;
        }
    }
}
