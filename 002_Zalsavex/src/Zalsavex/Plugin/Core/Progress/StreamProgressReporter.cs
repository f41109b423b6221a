/*
 * Turns each stage of a stream (starting, converting objects, publishing representations and
 * changesets, finishing or canceling) into a log entry plus an event. Every stage has its own
 * Progress<T>; the public events forward subscriptions straight to that instance's
 * ProgressChanged, and each Report method logs, then calls IProgress<T>.Report on the matching
 * instance. Progress<T> dispatches handlers through the SynchronizationContext captured when it
 * was built, so subscribers run on the context current when this reporter was constructed, or on
 * the thread pool if none, and possibly after Report returns.
 */
using System;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Events;
using Zalsavex.Plugin.Core.Extensions;

namespace Zalsavex.Plugin.Core.Progress
{
  /// <summary>
  /// Holds no counters or state beyond its Progress instances, so each call reports only what its
  /// own arguments say.
  /// </summary>
  public class StreamProgressReporter : StreamProgressReporterBase, IStreamProgressReporter
  {
    /// <summary>
    /// All Progress fields are built in field initializers, which run inside the constructor on one
    /// thread, so each captures the same SynchronizationContext; creating the reporter on a UI
    /// thread routes every handler back to that thread.
    /// </summary>
    private readonly Progress<EventArgs<ConversionType>> streamStartingReporter =
      new Progress<EventArgs<ConversionType>>();

    private readonly Progress<EventArgs<ConversionType>> streamFinishedReporter =
      new Progress<EventArgs<ConversionType>>();

    /// <summary>
    /// The three stream lifecycle reporters share EventArgs&lt;ConversionType&gt;, so handlers tell
    /// these stages apart only by which event they joined.
    /// </summary>
    private readonly Progress<EventArgs<ConversionType>> streamCanceledReporter =
      new Progress<EventArgs<ConversionType>>();

    private readonly Progress<ConversionStartedEventArgs> conversionStartedReporter =
      new Progress<ConversionStartedEventArgs>();

    private readonly Progress<ObjectsToConvertUpdatedEventArgs> objectToConvertCountUpdatedReporter =
      new Progress<ObjectsToConvertUpdatedEventArgs>();

    private readonly Progress<ObjectConvertedEventArgs> objectConvertedReporter =
      new Progress<ObjectConvertedEventArgs>();

    private readonly Progress<ConversionFinishedEventArgs> conversionFinishedReporter =
      new Progress<ConversionFinishedEventArgs>();

    private readonly Progress<ReprsPublishStartedEventArgs> reprsPublishStartedReporter =
      new Progress<ReprsPublishStartedEventArgs>();

    private readonly Progress<ReprsRequestingEventArgs> reprsRequestingReporter =
      new Progress<ReprsRequestingEventArgs>();

    /// <summary>
    /// Progress instance behind the RepresentationPublished event.
    /// </summary>
    private readonly Progress<ReprPublishedEventArgs> reprPublishedEventArgs =
      new Progress<ReprPublishedEventArgs>();

    private readonly Progress<ReprsPublishFinishedEventArgs> reprsPublishFinishedReporter =
      new Progress<ReprsPublishFinishedEventArgs>();

    private readonly Progress<PublishStartedEventArgs> publishingStartedReporter =
      new Progress<PublishStartedEventArgs>();

    private readonly Progress<ChangesetPublishedEventArgs> changesetPublishedReporter =
      new Progress<ChangesetPublishedEventArgs>();

    private readonly Progress<PublishFinishedEventArgs> publishingFinishedReporter =
      new Progress<PublishFinishedEventArgs>();

    /// <summary>
    /// The accessors store no delegate here: handlers go onto the Progress instance's
    /// ProgressChanged, whose sender argument is that Progress object rather than this reporter.
    /// </summary>
    public event EventHandler<EventArgs<ConversionType>> StreamStarting
    {
      add => streamStartingReporter.ProgressChanged += value;
      remove => streamStartingReporter.ProgressChanged -= value;
    }

    public event EventHandler<EventArgs<ConversionType>> StreamFinished
    {
      add => streamFinishedReporter.ProgressChanged += value;
      remove => streamFinishedReporter.ProgressChanged -= value;
    }

    public event EventHandler<EventArgs<ConversionType>> StreamCanceled
    {
      add => streamCanceledReporter.ProgressChanged += value;
      remove => streamCanceledReporter.ProgressChanged -= value;
    }

    public event EventHandler<ConversionStartedEventArgs> ConversionStarted
    {
      add => conversionStartedReporter.ProgressChanged += value;
      remove => conversionStartedReporter.ProgressChanged -= value;
    }

    public event EventHandler<ObjectsToConvertUpdatedEventArgs> ObjectToConvertCountUpdated
    {
      add => objectToConvertCountUpdatedReporter.ProgressChanged += value;
      remove => objectToConvertCountUpdatedReporter.ProgressChanged -= value;
    }

    public event EventHandler<ObjectConvertedEventArgs> ObjectConverted
    {
      add => objectConvertedReporter.ProgressChanged += value;
      remove => objectConvertedReporter.ProgressChanged -= value;
    }

    public event EventHandler<ConversionFinishedEventArgs> ConversionFinished
    {
      add => conversionFinishedReporter.ProgressChanged += value;
      remove => conversionFinishedReporter.ProgressChanged -= value;
    }

    public event EventHandler<ReprsPublishStartedEventArgs> RepresentationsPublishStarted
    {
      add => reprsPublishStartedReporter.ProgressChanged += value;
      remove => reprsPublishStartedReporter.ProgressChanged -= value;
    }

    public event EventHandler<ReprsRequestingEventArgs> RepresentationsRequesting
    {
      add => reprsRequestingReporter.ProgressChanged += value;
      remove => reprsRequestingReporter.ProgressChanged -= value;
    }

    public event EventHandler<ReprPublishedEventArgs> RepresentationPublished
    {
      add => reprPublishedEventArgs.ProgressChanged += value;
      remove => reprPublishedEventArgs.ProgressChanged -= value;
    }

    public event EventHandler<ReprsPublishFinishedEventArgs> RepresentationsPublishFinished
    {
      add => reprsPublishFinishedReporter.ProgressChanged += value;
      remove => reprsPublishFinishedReporter.ProgressChanged -= value;
    }

    public event EventHandler<PublishStartedEventArgs> PublishingStarted
    {
      add => publishingStartedReporter.ProgressChanged += value;
      remove => publishingStartedReporter.ProgressChanged -= value;
    }

    public event EventHandler<ChangesetPublishedEventArgs> ChangesetPublished
    {
      add => changesetPublishedReporter.ProgressChanged += value;
      remove => changesetPublishedReporter.ProgressChanged -= value;
    }

    public event EventHandler<PublishFinishedEventArgs> PublishingFinished
    {
      add => publishingFinishedReporter.ProgressChanged += value;
      remove => publishingFinishedReporter.ProgressChanged -= value;
    }

    /// <summary>
    /// The logger may be omitted; the base class then substitutes a NullLogger, so the Log calls
    /// below need no null checks.
    /// </summary>
    public StreamProgressReporter(ILogger logger = null) : base(logger)
    {
    }

    /// <summary>
    /// The cast to IProgress&lt;T&gt; is needed because Progress&lt;T&gt; implements Report only
    /// explicitly; every Report method below uses the same pattern.
    /// </summary>
    public void ReportStartingStreaming(ConversionType conversionType)
    {
      Logger.LogInformation("Streaming is starting.");
      ((IProgress<EventArgs<ConversionType>>)streamStartingReporter).Report(new EventArgs<ConversionType>(conversionType));
    }

    /// <summary>
    /// Same shape as ReportStartingStreaming, raising StreamFinished with the given conversion
    /// type.
    /// </summary>
    public void ReportStreamFinished(ConversionType conversionType)
    {
      Logger.LogInformation("Streaming is finished.");
      ((IProgress<EventArgs<ConversionType>>)streamFinishedReporter).Report(new EventArgs<ConversionType>(conversionType));
    }

    /// <summary>
    /// Raises StreamCanceled after an Information log, the same level as a normal finish.
    /// </summary>
    public void ReportStreamCanceled(ConversionType conversionType)
    {
      Logger.LogInformation("Streaming is canceled.");
      ((IProgress<EventArgs<ConversionType>>)streamCanceledReporter).Report(new EventArgs<ConversionType>(conversionType));
    }

    /// <summary>
    /// Logs the counts and raises ConversionStarted; the event-args constructor receives
    /// objectsCount before conversionsCount, the reverse of this method's parameter order, so keep
    /// the two in step when changing either signature.
    /// </summary>
    public void ReportConversionStarted(int conversionsCount, int objectsCount, ConversionType conversionType)
    {
      Logger.LogInformation(
        "Conversion started. Objects count: {Count}. Conversions count {ConversionsCount}. Conversion type: {Type}.",
        objectsCount, conversionsCount, conversionType);
      ((IProgress<ConversionStartedEventArgs>)conversionStartedReporter).Report(new ConversionStartedEventArgs(objectsCount, conversionsCount,
        conversionType));
    }

    /// <summary>
    /// Only the new totals reach the log, at Trace level; the conversion and object indexes go to
    /// subscribers alone, in the order conversionIndex, newConversionsCount, objectIndex,
    /// newObjectsCount.
    /// </summary>
    public void ReportObjectToConvertCountUpdated(int conversionIndex, int newConversionsCount,
      int objectIndex, int newObjectsCount, ConversionType conversionType)
    {
      Logger.LogTrace("Objects to convert count is updated, new count: {Count}. Conversions count {ConversionsCount}.",
        newObjectsCount, newConversionsCount);

      ((IProgress<ObjectsToConvertUpdatedEventArgs>)objectToConvertCountUpdatedReporter).Report(new ObjectsToConvertUpdatedEventArgs(conversionIndex,
        newConversionsCount, objectIndex, newObjectsCount, conversionType));
    }

    /// <summary>
    /// The status picks the log level: Warning and Error are logged with the type and message
    /// passed through QuoteIfNotNullOrEmpty, Success is not logged, any other value logs nothing,
    /// and ObjectConverted is raised in every case.
    /// </summary>
    public void ReportObjectConverted(int conversionIndex, int index, string id, string type,
      ConversionType conversionType, ConversionStatus status, string statusMessage = "")
    {
      switch (status)
      {
        case ConversionStatus.Warning:
          // The {Index} placeholder is filled with conversionIndex, not the object index
          // parameter.
          Logger.LogWarning(
            "Conversion {Type} with id {Id} and index {Index} performed with warning. Message: {Message} Conversion type: {ConversionType}.",
            type.QuoteIfNotNullOrEmpty(), id, conversionIndex, statusMessage.QuoteIfNotNullOrEmpty(), conversionType);

          break;
        case ConversionStatus.Error:
          Logger.LogError(
            "Conversion {Type} with id {Id} and index {Index} failed to convert. Message: {Message} Conversion type: {ConversionType}.",
            type.QuoteIfNotNullOrEmpty(), id, conversionIndex, statusMessage.QuoteIfNotNullOrEmpty(), conversionType);
          break;
        // A successful conversion produces no log entry, only the event below.
        case ConversionStatus.Success:
          break;
      }

      ((IProgress<ObjectConvertedEventArgs>)objectConvertedReporter).Report(new ObjectConvertedEventArgs(index, conversionIndex, id, type, conversionType,
        status));
    }

    public void ReportConversionFinished(int totalConversions, int totalObjects, int warnings, int errors,
      ConversionType conversionType)
    {
      // Warnings and errors are both subtracted: 10 conversions with 2 warnings and 1 error give
      // 10 - (2 + 1) = 7 performed; nothing clamps it, so counts above the total give a negative
      // value.
      var performed = totalConversions - (warnings + errors);

      Logger.LogInformation(
        "Conversion finished. Total objects: {TotalObjects}. Total conversions: {TotalConversions}. Performed: {Performed}. Warnings: {Warnings}. Errors: {Errors}. Conversion type: {Type}.",
        totalObjects, totalConversions, performed, warnings, errors, conversionType);
      ((IProgress<ConversionFinishedEventArgs>)conversionFinishedReporter).Report(new ConversionFinishedEventArgs(totalObjects, totalConversions, performed,
        warnings, errors, conversionType));
    }

    /// <summary>
    /// Announces how many representations will be published, logging at Information and raising
    /// RepresentationsPublishStarted.
    /// </summary>
    public void ReportRepresentationsPublishingStarted(int count, ConversionType conversionType)
    {
      Logger.LogInformation(
        "Representation publishing started. Representations count: {Count}. Conversion type: {Type}.", count,
        conversionType);
      ((IProgress<ReprsPublishStartedEventArgs>)reprsPublishStartedReporter).Report(new ReprsPublishStartedEventArgs(count, conversionType));
    }

    /// <summary>
    /// Logs and raises RepresentationsRequesting with the number of representations being
    /// requested.
    /// </summary>
    public void ReportRepresentationsRequesting(int count, ConversionType conversionType)
    {
      Logger.LogInformation("Requesting {Count} representations. Conversion type: {Type}.", count, conversionType);
      ((IProgress<ReprsRequestingEventArgs>)reprsRequestingReporter).Report(new ReprsRequestingEventArgs(count, conversionType));
    }

    /// <summary>
    /// Per-representation result: Success logs at Debug, Warning and Error at their own levels, and
    /// RepresentationPublished is raised whatever the status.
    /// </summary>
    public void ReportRepresentationPublished(int index, Guid id, ConversionType conversionType,
      ConversionStatus conversionStatus)
    {
      switch (conversionStatus)
      {
        case ConversionStatus.Success:
          Logger.LogDebug("Representation with index {Index} and id {Id} is published successfully.", index, id);
          break;
        case ConversionStatus.Warning:
          Logger.LogWarning("Representation with index {Index} and id {Id} is published with warning.", index, id);
          break;
        case ConversionStatus.Error:
          Logger.LogError("Failed to publish representation with index {Index} and id {Id}.", index, id);
          break;
      }

      ((IProgress<ReprPublishedEventArgs>)reprPublishedEventArgs).Report(new ReprPublishedEventArgs(index, id, conversionType, conversionStatus));
    }

    /// <summary>
    /// Reports the overall outcome of representation publishing; the status chooses the log level
    /// and wording, and the event carries the same status.
    /// </summary>
    public void ReportRepresentationsPublishingFinished(ConversionType conversionType, ConversionStatus conversionStatus)
    {
      switch (conversionStatus)
      {
        case ConversionStatus.Success:
          Logger.LogInformation("Representations publishing finished. Conversion type: {Type}.", conversionType);
          break;
        case ConversionStatus.Warning:
          Logger.LogWarning("Representations publishing finished with warning. Conversion type: {Type}.",
            conversionType);
          break;
        case ConversionStatus.Error:
          Logger.LogError("Representations publishing failed. Conversion type: {Type}.", conversionType);
          break;
      }

      ((IProgress<ReprsPublishFinishedEventArgs>)reprsPublishFinishedReporter).Report(new ReprsPublishFinishedEventArgs(conversionType, conversionStatus));
    }

    /// <summary>
    /// Logs the publish totals and raises PublishingStarted; the args constructor takes
    /// totalConversions then totalObjects, matching this method's order.
    /// </summary>
    public void ReportPublishingStarted(int totalConversions, int totalObjects, ConversionType conversionType)
    {
      Logger.LogInformation(
        "Publishing started. Conversions count: {TotalConversions}. Objects count: {TotalObjects}. Conversion type: {Type}.",
        totalConversions, totalObjects, conversionType);

      ((IProgress<PublishStartedEventArgs>)publishingStartedReporter).Report(new PublishStartedEventArgs(totalConversions, totalObjects, conversionType));
    }

    /// <summary>
    /// The only Report method with no log entry; it just raises ChangesetPublished with the
    /// changeset index and status.
    /// </summary>
    public void ReportChangesetPublished(int index, ConversionType conversionType, ConversionStatus conversionStatus)
    {
      ((IProgress<ChangesetPublishedEventArgs>)changesetPublishedReporter).Report(new ChangesetPublishedEventArgs(index, conversionType, conversionStatus));
    }

    /// <summary>
    /// Success, Warning and Error map to Information, Warning and Error logs, any other status logs
    /// nothing, and PublishingFinished is always raised.
    /// </summary>
    public void ReportPublishingFinished(ConversionType conversionType, ConversionStatus status)
    {
      switch (status)
      {
        case ConversionStatus.Success:
          Logger.LogInformation("Publishing finished. Conversion type: {Type}.", conversionType);
          break;
        case ConversionStatus.Warning:
          Logger.LogWarning("Publishing finished with warnings. Conversion type: {Type}.", conversionType);
          break;
        case ConversionStatus.Error:
          Logger.LogError("Publishing failed. Conversion type: {Type}.", conversionType);
          break;
      }

      ((IProgress<PublishFinishedEventArgs>)publishingFinishedReporter).Report(new PublishFinishedEventArgs(conversionType, status));
    }
  }
}
