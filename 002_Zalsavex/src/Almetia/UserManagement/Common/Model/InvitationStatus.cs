namespace Almetia.UserManagement.Common.Model
{
    /// <summary>
    ///  Status of the response to the invitation. 
    /// </summary>
    public enum InvitationStatus
    {
        /// <summary>
        /// Values are explicit with Pending as zero, so an unset status reads as Pending.
        /// </summary>
        Pending = 0,
        Accepted = 1,
        Declined = 2,
        Expired = 3,
        Failed = 4,
    }
}
