using System;

namespace Almetia.Core.Serialization.Json.Converter
{
    /// <summary>
    /// Raised when converting a Almetia object to or from JSON fails. It carries only a message.
    /// </summary>
    public class AlmetiaObjectJsonConverterException: Exception
    {
        public AlmetiaObjectJsonConverterException(string message) : base(message)
        {
        }

    }
}
