using System;
using Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    /// <summary>
    /// Exception type for failures while converting Almetia objects to or from JSON.
    /// </summary>
    public class AlmetiaObjectJsonConverterException : Exception
    {
        /// <summary>
        /// The message is passed through unchanged.
        /// </summary>
        public AlmetiaObjectJsonConverterException(string message) : base(message)
        {
        }
    }
}
