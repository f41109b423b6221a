/*
 * User-settings retrieval failure that always wraps the exception that caused it.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions
{
    public class GetUserSettingsHttpException : Exception
    {
        public GetUserSettingsHttpException(string message, Exception innerException) : base(message, innerException)
        {

        }
    }
}
