namespace Almetia.UserManagement.Common.Model
{
    /// <summary>
    /// Class for an invitation types. 
    /// Currently accepted invitation types are Organization and Project.
    /// </summary>
    public enum InvitationType
    {
        /// <summary>
        /// Values start at 1, so zero is no defined invitation type.
        /// </summary>
        Organization = 1,
        Project = 2,
        OrganizationAndProject = 3,
        ProjectAccessRequest = 4
    }
}
