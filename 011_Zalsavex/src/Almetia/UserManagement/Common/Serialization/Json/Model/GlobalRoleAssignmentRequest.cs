/*
 * JSON request body pairing a user id with an integer role.
 */
namespace Almetia.UserManagement.Common.Serialization.Json.Model;

public class GlobalRoleAssignmentRequest
{
    public Guid UserId { get; set; }
    public int Role { get; set; }
}
