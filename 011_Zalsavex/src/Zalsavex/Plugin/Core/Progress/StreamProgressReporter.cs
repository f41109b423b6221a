/*
 * Turns calls from the streaming pipeline into log entries and typed events, with one Report
 * method per stage: the stream lifecycle, annotation extraction, object conversion, representation
 * publishing and changeset publishing. Most methods first log through the Logger inherited from
 * StreamProgressReporterBase, picking the log level from the status where one is given. They then
 * raise the matching event with a new payload built from their arguments. ReportChangesetPublished
 * only raises its event. Events are raised with null-conditional invocation, so a stage without
 * subscribers costs just the log call. Handlers run synchronously on the caller's thread before
 * the Report method returns.
 */
using System;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Events;
using Zalsavex.Plugin.Core.Extensions;

namespace Zalsavex.Plugin.Core.Progress
{
    public class StreamProgressReporter : StreamProgressReporterBase, IStreamProgressReporter
    {
        #region Events

        /// <summary>
        /// The three stream lifecycle events carry nothing but the conversion type, wrapped in
        /// EventArgs&lt;ConversionType&gt;.
        /// </summary>
        public event EventHandler<EventArgs<ConversionType>>? StreamStarting;
        public event EventHandler<EventArgs<ConversionType>>? StreamFinished;
        public event EventHandler<EventArgs<ConversionType>>? StreamCanceled;

        public event EventHandler<AnnotationExtractionStartedEventArgs>? AnnotationExtractionStarted;
        public event EventHandler<AnnotationExtractedEventArgs>? AnnotationExtracted;
        public event EventHandler<AnnotationExtractionFinishedEventArgs>? AnnotationExtractionFinished;

        public event EventHandler<ConversionStartedEventArgs>? ConversionStarted;
        public event EventHandler<ObjectsToConvertUpdatedEventArgs>? ObjectToConvertCountUpdated;
        public event EventHandler<ObjectConvertedEventArgs>? ObjectConverted;
        public event EventHandler<ConversionFinishedEventArgs>? ConversionFinished;

        public event EventHandler<ReprsPublishStartedEventArgs>? RepresentationsPublishStarted;
        public event EventHandler<ReprsRequestingEventArgs>? RepresentationsRequesting;
        public event EventHandler<ReprPublishedEventArgs>? RepresentationPublished;
        public event EventHandler<ReprsPublishFinishedEventArgs>? RepresentationsPublishFinished;

        public event EventHandler<PublishStartedEventArgs>? PublishingStarted;
        public event EventHandler<ChangesetPublishedEventArgs>? ChangesetPublished;
        public event EventHandler<PublishFinishedEventArgs>? PublishingFinished;

        #endregion

        /// <summary>
        /// When no logger is given, the base class substitutes NullLogger, so every logging call
        /// below becomes a no-op.
        /// </summary>
        public StreamProgressReporter(ILogger? logger = null) : base(logger)
        {
        }

        /// <summary>
        /// Each lifecycle method logs a fixed Information message without the conversion type. That
        /// value reaches only the event subscribers.
        /// </summary>
        public void ReportStartingStreaming(ConversionType conversionType)
        {
            Logger.LogInformation("Streaming is starting.");
            StreamStarting?.Invoke(this, new EventArgs<ConversionType>(conversionType));
        }

        public void ReportStreamFinished(ConversionType conversionType)
        {
            Logger.LogInformation("Streaming is finished.");
            StreamFinished?.Invoke(this, new EventArgs<ConversionType>(conversionType));
        }

        public void ReportStreamCanceled(ConversionType conversionType)
        {
            Logger.LogInformation("Streaming is canceled.");
            StreamCanceled?.Invoke(this, new EventArgs<ConversionType>(conversionType));
        }

        /// <summary>
        /// Logged at Information along with the view count, so the start of extraction is visible
        /// at the usual default filter level.
        /// </summary>
        public void ReportAnnotationExtractionStarted(int viewsCount, ConversionType conversionType)
        {
            Logger.LogInformation("Annotation extraction started. Views count: {Count}. Conversion type: {Type}.",
                viewsCount, conversionType);

            AnnotationExtractionStarted?.Invoke(this,
                new AnnotationExtractionStartedEventArgs(viewsCount, conversionType));
        }

        public void ReportAnnotationExtracted(
            int index,
            int viewsCount,
            string? viewId,
            string? viewName,
            ConversionType conversionType)
        {
            // Per-view progress is logged at Debug. It therefore stays out of logs filtered at
            // Information or above, while the start and finish of the stage remain visible.
            Logger.LogDebug("Extracting annotations from view {Index}/{Count}. Id: {ViewId}. Name: {ViewName}. Conversion type: {Type}.",
                index, viewsCount, viewId, viewName, conversionType);

            AnnotationExtracted?.Invoke(this,
                new AnnotationExtractedEventArgs(index, viewsCount, viewId, viewName, conversionType));
        }

        public void ReportAnnotationExtractionFinished(int viewsCount, ConversionType conversionType)
        {
            Logger.LogInformation("Annotation extraction finished. Views count: {Count}. Conversion type: {Type}.",
                viewsCount, conversionType);

            AnnotationExtractionFinished?.Invoke(this,
                new AnnotationExtractionFinishedEventArgs(viewsCount, conversionType));
        }

        public void ReportConversionStarted(int conversionsCount, int objectsCount, ConversionType conversionType)
        {
            // The message and the payload both put objects before conversions. The arguments are
            // therefore passed in the reverse of this method's parameter order.
            Logger.LogInformation("Conversion started. Objects count: {Count}. Conversions count {ConversionsCount}. Conversion type: {Type}.",
                objectsCount, conversionsCount, conversionType);

            ConversionStarted?.Invoke(this,
                new ConversionStartedEventArgs(objectsCount, conversionsCount, conversionType));
        }

        public void ReportObjectToConvertCountUpdated(
            int conversionIndex,
            int newConversionsCount,
            int objectIndex,
            int newObjectsCount,
            ConversionType conversionType)
        {
            // Logged at Trace, the most verbose level, and only with the two new counts. The
            // indexes and the conversion type reach subscribers only through the event.
            Logger.LogTrace("Objects to convert count is updated, new count: {Count}. Conversions count {ConversionsCount}.",
                 newObjectsCount, newConversionsCount);

             ObjectToConvertCountUpdated?.Invoke(this,
                new ObjectsToConvertUpdatedEventArgs(conversionIndex, newConversionsCount, objectIndex, newObjectsCount, conversionType));
        }

        public void ReportObjectConverted(
            int conversionIndex,
            int index,
            string id,
            string type,
            ConversionType conversionType,
            ConversionStatus status,
            string statusMessage = "")
        {
            // Only Warning and Error produce a log entry; any other status raises the event
            // silently. The logged index is the conversion index, not the object index, and
            // statusMessage appears only in these log entries, not in the payload.
            switch (status)
            {
                case ConversionStatus.Warning:
                    Logger.LogWarning(
                        "Conversion {Type} with id {Id} and index {Index} performed with warning. Message: {Message} Conversion type: {ConversionType}.",
                        type.QuoteIfNotNullOrEmpty(), id, conversionIndex, statusMessage.QuoteIfNotNullOrEmpty(), conversionType);
                    break;

                case ConversionStatus.Error:
                    Logger.LogError(
                        "Conversion {Type} with id {Id} and index {Index} failed to convert. Message: {Message} Conversion type: {ConversionType}.",
                        type.QuoteIfNotNullOrEmpty(), id, conversionIndex, statusMessage.QuoteIfNotNullOrEmpty(), conversionType);
                    break;
            }

            // The payload takes index before conversionIndex, so the two are swapped relative to
            // this method's parameters.
            ObjectConverted?.Invoke(this,
                new ObjectConvertedEventArgs(index, conversionIndex, id, type, conversionType, status));
        }

        public void ReportConversionFinished(int totalConversions, int totalObjects, int warnings, int errors, ConversionType conversionType)
        {
            // Performed counts conversions that ended with neither a warning nor an error. For
            // example, 20 total with 3 warnings and 2 errors gives 15. The result is negative if
            // warnings plus errors exceed the total.
            var performed = totalConversions - (warnings + errors);

            Logger.LogInformation("Conversion finished. Total objects: {TotalObjects}. Total conversions: {TotalConversions}. Performed: {Performed}. Warnings: {Warnings}. Errors: {Errors}. Conversion type: {Type}.",
                totalObjects, totalConversions, performed, warnings, errors, conversionType);

            ConversionFinished?.Invoke(this,
                new ConversionFinishedEventArgs(totalObjects, totalConversions, performed, warnings, errors, conversionType));
        }

        /// <summary>
        /// Logs the representation count at Information, then raises the start event with the same
        /// count.
        /// </summary>
        public void ReportRepresentationsPublishingStarted(int count, ConversionType conversionType)
        {
            Logger.LogInformation("DomainRepresentation publishing started. Representations count: {Count}. Conversion type: {Type}.",
                count, conversionType);

            RepresentationsPublishStarted?.Invoke(this,
                new ReprsPublishStartedEventArgs(count, conversionType));
        }

        /// <summary>
        /// Unlike the publish-start log, this message puts the count first.
        /// </summary>
        public void ReportRepresentationsRequesting(int count, ConversionType conversionType)
        {
            Logger.LogInformation("Requesting {Count} representations. Conversion type: {Type}.", count, conversionType);
            RepresentationsRequesting?.Invoke(this, new ReprsRequestingEventArgs(count, conversionType));
        }

        public void ReportRepresentationPublished(
            int index,
            Guid id,
            ConversionType conversionType,
            ConversionStatus conversionStatus)
        {
            // Success logs at Debug, while Warning and Error use their own levels. Any other
            // status value logs nothing but still raises the event.
            switch (conversionStatus)
            {
                case ConversionStatus.Success:
                    Logger.LogDebug("DomainRepresentation with index {Index} and id {Id} is published successfully.",
                        index, id);
                    break;

                case ConversionStatus.Warning:
                    Logger.LogWarning("DomainRepresentation with index {Index} and id {Id} is published with warning.",
                        index, id);
                    break;

                case ConversionStatus.Error:
                    Logger.LogError("Failed to publish representation with index {Index} and id {Id}.", index, id);
                    break;
            }

            RepresentationPublished?.Invoke(this,
                new ReprPublishedEventArgs(index, id, conversionType, conversionStatus));
        }

        public void ReportRepresentationsPublishingFinished(ConversionType conversionType, ConversionStatus conversionStatus)
        {
            // The finish of representation publishing logs Success at Information, one level above
            // the per-representation Debug entries. Other unhandled statuses skip logging.
            switch (conversionStatus)
            {
                case ConversionStatus.Success:
                    Logger.LogInformation("Representations publishing finished. Conversion type: {Type}.", conversionType);
                    break;

                case ConversionStatus.Warning:
                    Logger.LogWarning("Representations publishing finished with warning. Conversion type: {Type}.", conversionType);
                    break;

                case ConversionStatus.Error:
                    Logger.LogError("Representations publishing failed. Conversion type: {Type}.", conversionType);
                    break;
            }

            RepresentationsPublishFinished?.Invoke(this, new ReprsPublishFinishedEventArgs(conversionType, conversionStatus));
        }

        /// <summary>
        /// Conversions are passed before objects, matching both the log message and the
        /// PublishStartedEventArgs constructor.
        /// </summary>
        public void ReportPublishingStarted(int totalConversions, int totalObjects, ConversionType conversionType)
        {
            Logger.LogInformation("Publishing started. Conversions count: {TotalConversions}. Objects count: {TotalObjects}. Conversion type: {Type}.",
                totalConversions, totalObjects, conversionType);

            PublishingStarted?.Invoke(this,
                new PublishStartedEventArgs(totalConversions, totalObjects, conversionType));
        }

        public void ReportChangesetPublished(
            int index,
            ConversionType conversionType,
            ConversionStatus conversionStatus,
            Guid? changesetId = null)
        {
            // No log entry is written here. The index argument becomes the payload's Count, and
            // changesetId stays null unless supplied.
            ChangesetPublished?.Invoke(this,
                new ChangesetPublishedEventArgs(index, conversionType, conversionStatus, changesetId));
        }

        public void ReportPublishingFinished(ConversionType conversionType, ConversionStatus status)
        {
            // Any status other than the three handled cases skips logging, but the event is still
            // raised.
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

            PublishingFinished?.Invoke(this, new PublishFinishedEventArgs(conversionType, status));
        }
    }
}
