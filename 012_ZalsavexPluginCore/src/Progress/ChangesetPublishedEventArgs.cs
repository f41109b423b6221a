namespace Zalsavex.Plugin.Core.Progress;

public class ChangesetPublishedEventArgs : EventArgs
{
    /// <summary>
    /// Cumulative count of objects written so far, not the size of this changeset.
    /// </summary>
    public int Count { get; }
    public ConversionType ConversionType { get; }
    public ConversionStatus ConversionStatus { get; }

    /// <summary>
    /// The identifier of this changeset, or <c>null</c> if the
    /// caller doesn't know it.
    /// </summary>
    public Guid? ChangesetId { get; }

    public ChangesetPublishedEventArgs(int count, ConversionType conversionType, ConversionStatus conversionStatus, Guid? changesetId = null)
    {
        Count = count;
        ConversionType = conversionType;
        ConversionStatus = conversionStatus;
        ChangesetId = changesetId;
    }
}
