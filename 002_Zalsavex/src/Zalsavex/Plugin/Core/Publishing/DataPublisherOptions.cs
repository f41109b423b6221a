/*
 * Immutable per-run settings read by the publishers: the conversion type for progress reports, the
 * target project id, and the retry count used by ChunkedChangesPublisher.
 */
namespace Zalsavex.Plugin.Core.Publishing
{
  public class DataPublisherOptions
  {
    public ConversionType ConversionType { get; }
    public long ProjectId { get; }

    public int PublishRepresentationsRetryAttempts { get; }

    public DataPublisherOptions(ConversionType conversionType, long projectId, int publishRetryAttempts)
    {
      this.ConversionType = conversionType;
      this.ProjectId = projectId;
      this.PublishRepresentationsRetryAttempts = publishRetryAttempts;
    }
  }
}
