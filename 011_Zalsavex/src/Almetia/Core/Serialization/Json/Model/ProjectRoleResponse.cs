/*
 * Reports the integer role codes for one project and a guest flag.
 */
using System.Collections.Generic;

namespace Almetia.Core.Serialization.Json.Model
{
    public sealed class ProjectRoleResponse
    {
        public long ProjectId { get; set; }
        public IEnumerable<int> Roles { get; set; }
        public bool IsGuest { get; set; }
    }
}
