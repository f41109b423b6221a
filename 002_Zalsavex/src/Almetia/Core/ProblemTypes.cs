/*
 * Problem type identifiers, each a const string built by interpolating a private base onto a
 * kebab-case path segment. Interpolated const strings compile only when every part is itself
 * const.
 */
namespace Almetia.Core
{
    /// <summary>
    ///  Custom problem types.
    /// </summary>
    public static class ProblemTypes
    {
        /// <summary>
        /// This base is private, so callers see only the combined values, and changing it changes
        /// every public constant in this class.
        /// </summary>
        private const string BaseUrl = "https://api.vendor.example/problem-types";
        /// <summary>
        /// These first three are generic codes for bad request, forbidden and conflict; the
        /// constants after them name specific failures.
        /// </summary>
        public const string Invalid = $"{BaseUrl}/bad-request";
        public const string Forbidden = $"{BaseUrl}/forbidden";
        public const string Conflict = $"{BaseUrl}/conflict";

        public const string ExternalServiceStatusCode = $"{BaseUrl}/external-service-status-code";

        public const string ParentChangesetDoesNotExist = $"{BaseUrl}/parent-changeset-dne";

        public const string ProjectNameConflict = $"{BaseUrl}/project-name-conflict";

        public const string DeepLinkBodyInvalid = $"{BaseUrl}/deeplink-body-invalid";
        
        public const string ExternalResourceStateBodyInvalid = $"{BaseUrl}/externalresourcestate-body-invalid";

        public const string UserSettingBodyInvalid = $"{BaseUrl}/usersetting-body-invalid";
        
        /// <summary>
        /// The user checks are split into separate types: null user, unregistered user, and a
        /// null-or-empty email, guid or Cognito id.
        /// </summary>
        public const string UserIsNull = $"{BaseUrl}/user-is-null";

        public const string UserNotRegistered = $"{BaseUrl}/user-not-registered";

        public const string UserEmailIsNullOrEmpty = $"{BaseUrl}/user-email-is-null-or-empty";

        public const string UserGuidIsNullOrEmpty = $"{BaseUrl}/user-guid-is-null-or-empty";

        public const string UserCognitoIdIsNullOrEmpty = $"{BaseUrl}/user-cognito-id-is-null-or-empty";

        public const string GuidIsNullOrEmpty = $"{BaseUrl}/guid-is-null-or-empty";

        public const string RepresentationSourceDoesNotExist = $"{BaseUrl}/representation-source-does-not-exist";
    }
}
