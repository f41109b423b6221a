/*
 * Request body carrying only the new organization's name.
 */
namespace Zalsavex.AccountManagement.Common.Serialization.Json.Rest
{
    public class OrganizationCreateRequest
    {
        public string? Name { get; set; }
    }
}
