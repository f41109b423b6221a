/*
 * Immutable payload announcing the start of annotation extraction, with the number of views to
 * process and the conversion type.
 */
using System;

namespace Zalsavex.Plugin.Core.Progress
{
    public class AnnotationExtractionStartedEventArgs : EventArgs
    {
        public int ViewsCount { get; }
        public ConversionType ConversionType { get; }

        public AnnotationExtractionStartedEventArgs(int viewsCount, ConversionType conversionType)
        {
            ViewsCount = viewsCount;
            ConversionType = conversionType;
        }
    }
}
