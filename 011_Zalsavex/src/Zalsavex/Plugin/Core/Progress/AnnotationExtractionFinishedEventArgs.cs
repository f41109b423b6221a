/*
 * Immutable payload marking the end of annotation extraction. It carries the total views count and
 * the conversion type passed to ReportAnnotationExtractionFinished.
 */
using System;

namespace Zalsavex.Plugin.Core.Progress
{
    public class AnnotationExtractionFinishedEventArgs : EventArgs
    {
        public int ViewsCount { get; }
        public ConversionType ConversionType { get; }

        public AnnotationExtractionFinishedEventArgs(int viewsCount, ConversionType conversionType)
        {
            ViewsCount = viewsCount;
            ConversionType = conversionType;
        }
    }
}
