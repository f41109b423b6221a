/*
 * Wraps an organization record that has no project link and no base class. Id, name, timestamps
 * and editor names pass straight through from its wrapper.
 */
using System;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexOrganization
    {
        private readonly IZalsavexOrganizationWrapper zalsavexOrganization;

        internal IZalsavexOrganizationWrapper ZalsavexOrganizationImpl => zalsavexOrganization;

        public Guid Id => zalsavexOrganization.Id;

        public string Name => zalsavexOrganization.Name;

        public DateTime? CreatedTimestamp => zalsavexOrganization.CreatedTimestamp;

        public DateTime? ModifiedTimestamp => zalsavexOrganization.ModifiedTimestamp;

        public string CreatedBy => zalsavexOrganization.CreatedBy;

        public string ModifiedBy => zalsavexOrganization.ModifiedBy;

        public ZalsavexOrganization(IZalsavexOrganizationWrapper zalsavexOrganization)
        {
            this.zalsavexOrganization = zalsavexOrganization;
        }

        /// <summary>
        /// Only the name appears in the label, so two organizations with the same name print alike,
        /// and a null name prints as Organization: "".
        /// </summary>
        public override string ToString() => $"Organization: \"{Name}\"";
    }
}
