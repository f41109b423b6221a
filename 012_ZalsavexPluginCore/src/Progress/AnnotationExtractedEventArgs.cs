/*
 * Immutable progress data for one view's extracted annotations: its index, the total view count,
 * the optional view id and name, and the conversion type.
 */
namespace Zalsavex.Plugin.Core.Progress;

public class AnnotationExtractedEventArgs : EventArgs
{
    public int Index { get; }
    public int ViewsCount { get; }
    public string? ViewId { get; }
    public string? ViewName { get; }
    public ConversionType ConversionType { get; }

    public AnnotationExtractedEventArgs(int index, int viewsCount, string? viewId, string? viewName, ConversionType conversionType)
    {
        Index = index;
        ViewsCount = viewsCount;
        ViewId = viewId;
        ViewName = viewName;
        ConversionType = conversionType;
    }
}
