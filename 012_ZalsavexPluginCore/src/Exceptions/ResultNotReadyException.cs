/*
 * Signals a result that is not ready yet; it carries only the default message.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions
{
    public class ResultNotReadyException : Exception
    {
        public ResultNotReadyException()
        {
        }
    }
}
