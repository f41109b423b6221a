/*
 * Request body for creating an account; AccountConverter reads only its Name.
 */
using Zalsavex.AccountManagement.Common.Model;
using System;

namespace Zalsavex.AccountManagement.Common.Serialization.Json.Rest
{
    public class AccountCreateRequest
    {
        public String? Name { get; set; }
        public Guid? OwnerUserId { get; set; }
        public Guid? TierId { get; set; }
        public Guid[]? ExistingOrganizationIds { get; set; }
    }
}
