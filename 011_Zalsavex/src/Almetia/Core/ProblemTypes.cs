/*
 * Builds problem-type identifiers by joining one private base address with a short path for each
 * error case. Each value is a compile-time constant concatenation, so the full string is fixed at
 * build time. It is copied into every assembly that reads it, and changing the base requires
 * rebuilding those assemblies.
 */
namespace Almetia.Core
{
    /// <summary>
    /// Subset of ProblemTypes - only define what is used in the model. Cannot depend on
    /// common model or any "dotnet framework" soup.
    /// </summary>
    public static class ProblemTypes
    {
        /// <summary>
        /// Every public value begins with this base and a slash.
        /// </summary>
        private const string BaseUrl = @"https://api.service.example/problem-types";
        
        /// <summary>
        /// Constant names and path slugs do not always match; Invalid ends in bad-request and
        /// ParentChangesetDoesNotExist ends in parent-changeset-dne. Search by the slug when
        /// tracing a response back to its constant.
        /// </summary>
        public const string Invalid = BaseUrl + "/bad-request";
        public const string Forbidden = BaseUrl + "/forbidden";
        public const string Conflict = BaseUrl + "/conflict";
        public const string PaymentRequired = BaseUrl + "/payment-required";
        public const string ExternalServiceStatusCode = BaseUrl + "/external-service-status-code";
        public const string ParentChangesetDoesNotExist = BaseUrl + "/parent-changeset-dne";
        public const string ProjectNameConflict = BaseUrl + "/project-name-conflict";
        public const string DeepLinkBodyInvalid = BaseUrl + "/deeplink-body-invalid";
        public const string ExternalResourceStateBodyInvalid = BaseUrl + "/externalresourcestate-body-invalid";
        public const string UserSettingBodyInvalid = BaseUrl + "/usersetting-body-invalid";
        public const string UserIsNull = BaseUrl + "/user-is-null";
        public const string UserNotRegistered = BaseUrl + "/user-not-registered";
        public const string UserEmailIsNullOrEmpty = BaseUrl + "/user-email-is-null-or-empty";
        public const string UserGuidIsNullOrEmpty = BaseUrl + "/user-guid-is-null-or-empty";
        public const string UserCognitoIdIsNullOrEmpty = BaseUrl + "/user-cognito-id-is-null-or-empty";
        public const string GuidIsNullOrEmpty = BaseUrl + "/guid-is-null-or-empty";
        public const string RepresentationSourceDoesNotExist = BaseUrl + "/representation-source-does-not-exist";
        public const string AiCreditLimitReached = BaseUrl + "/aicredit-limit-reached";
        public const string BoardLimitReached = BaseUrl + "/board-limit-reached";
        public const string GuestUserLimitReached = BaseUrl + "/guest-user-limit-reached";
        public const string OrganizationLimitReached = BaseUrl + "/organization-limit-reached";
        public const string UserLimitReached = BaseUrl + "/user-limit-reached";
    }
}
