/*
 * Conversion failure, derived from ApplicationException, carrying only a message.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions
{
    public class ConversionException : ApplicationException
    {
        public ConversionException(string message) : base(message) { }
    }
}
