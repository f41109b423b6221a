/*
 * Immutable payload summarising a finished conversion run: object and conversion totals, warning
 * and error counts, performed conversions and the conversion type.
 */
using System;

namespace Zalsavex.Plugin.Core.Progress
{
    public class ConversionFinishedEventArgs : EventArgs
    {
        public int TotalObjects { get; }
        public int TotalConversions { get; }
        public int Warnings { get; }
        public int Errors { get; }
        public int PerformedConversions { get; }
        public ConversionType ConversionType { get; }

        /// <summary>
        /// performedConversions comes before warnings and errors. ReportConversionFinished computes
        /// it as the total minus both, so 10 conversions with 2 warnings and 1 error give 7.
        /// </summary>
        public ConversionFinishedEventArgs(
            int totalObjects,
            int totalConversions,
            int performedConversions,
            int warnings,
            int errors,
            ConversionType conversionType)
        {
            TotalObjects = totalObjects;
            TotalConversions = totalConversions;
            PerformedConversions = performedConversions;
            Warnings = warnings;
            Errors = errors;
            ConversionType = conversionType;
        }
    }
}
