/*
 * Immutable payload describing one view during annotation extraction: its position, the total view
 * count, its id and name, and the conversion type. ReportAnnotationExtracted passes its arguments
 * through unchanged.
 */
using System;

namespace Zalsavex.Plugin.Core.Progress
{
    public class AnnotationExtractedEventArgs : EventArgs
    {
        public int Index { get; }
        public int ViewsCount { get; }
        public string ViewId { get; }
        public string ViewName { get; }
        public ConversionType ConversionType { get; }

        public AnnotationExtractedEventArgs(
            int index,
            int viewsCount,
            string? viewId,
            string? viewName,
            ConversionType conversionType)
        {
            Index = index;
            ViewsCount = viewsCount;
            // viewId and viewName are accepted as nullable and stored as given, so handlers can
            // receive null for either.
            ViewId = viewId;
            ViewName = viewName;
            ConversionType = conversionType;
        }
    }
}
