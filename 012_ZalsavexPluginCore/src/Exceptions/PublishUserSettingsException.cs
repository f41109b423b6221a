/*
 * User-settings publishing failure that always wraps the exception that caused it.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions
{
    public class PublishUserSettingsException : Exception
    {
        public PublishUserSettingsException(string message, Exception innerException) : base(message, innerException)
        {

        }
    }
}
