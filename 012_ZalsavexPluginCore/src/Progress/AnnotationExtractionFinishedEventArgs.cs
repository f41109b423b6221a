/*
 * Immutable event data marking the end of annotation extraction, carrying the view count and the
 * conversion type.
 */
namespace Zalsavex.Plugin.Core.Progress;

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
