/*
 * Immutable event data marking the start of annotation extraction, carrying the view count and the
 * conversion type.
 */
namespace Zalsavex.Plugin.Core.Progress;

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
