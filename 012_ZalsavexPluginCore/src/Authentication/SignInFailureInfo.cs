using System;

namespace Zalsavex.Plugin.Core.Authentication
{
    /// <summary>
    /// Classifies a user-initiated sign-in failure so UI can explain what
    /// happened. Carries the underlying exception when one exists.
    /// </summary>
    public sealed class SignInFailureInfo
    {
        /// <summary>
        /// Lets the UI pick a message, for example session expired versus connection failed.
        /// </summary>
        public SignInFailureKind Kind { get; }

        public Exception Exception { get; }

        /// <summary>
        /// The exception is optional because some failures have no underlying exception.
        /// </summary>
        public SignInFailureInfo(SignInFailureKind kind, Exception exception = null)
        {
            Kind = kind;
            Exception = exception;
        }
    }
}
