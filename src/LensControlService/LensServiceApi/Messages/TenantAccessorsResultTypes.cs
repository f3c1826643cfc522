namespace LensControlService.LensServiceApi.Messages
{
    /// <summary>
    /// Types of user responses to a tenant accessor invitation
    /// </summary>
    public enum TenantAccessorInvitationUserResponseType
    {
        /// <summary>
        /// The response is unknown
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// The invitation was accepted
        /// </summary>
        Accepted = 1,

        /// <summary>
        /// The invitation was declined
        /// </summary>
        Declined = 2
    }
}
