/*
 * Immutable summary of a finished conversion run: the object and conversion totals, how many
 * conversions were performed, the warning and error counts, and the conversion type.
 */
namespace Zalsavex.Plugin.Core.Progress;

public class ConversionFinishedEventArgs : EventArgs
{
    public int TotalObjects { get; }
    public int TotalConversions { get; }
    public int Warnings { get; }
    public int Errors { get; }
    public int PerformedConversions { get; }
    public ConversionType ConversionType { get; }

    /// <summary>
    /// The parameter order differs from the property order: performedConversions comes third,
    /// before warnings and errors, so positional callers must follow this order.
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
