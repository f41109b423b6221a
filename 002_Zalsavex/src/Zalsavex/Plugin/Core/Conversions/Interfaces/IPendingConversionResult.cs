using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Conversions.Interfaces
{
    /// <summary>
    /// PendingConversions is never null; an empty sequence means nothing to convert.
    /// </summary>
    public interface IPendingConversionResult
    {
        /// <summary>
        /// PendingConversions returned from parsing a data collection.
        /// Regardless of its contents, the consumer can assume it is enumerable with
        /// either zero elements or some number of elements.
        /// </summary>
        IEnumerable<IPendingConversion> PendingConversions { get; }
    }
}
