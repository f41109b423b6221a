using Almetia.Core.Model;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using System;

namespace Zalsavex.Plugin.Core.Streaming.Results
{
    /// <summary>
    /// The conversion result for batch or individual change.
    /// </summary>
    public class ChangeResult
    {
        public IConversionResult ConversionResult { get; set; }

        /// <summary>
        /// Type of change that is being conducted (e.g. create, delete, update).
        /// </summary>
        public ChangeType ChangeType { get; }

        public ChangeResult(IConversionResult conversionResult)
        {
            // The change type is copied once here. Later replacing ConversionResult does not
            // update ChangeType.
            conversionResult.ThrowIfNull(nameof(conversionResult));

            ConversionResult = conversionResult;
            ChangeType = conversionResult.ChangeType;
        }
    }
}
