/*
 * Progress contract for a streaming job. Fourteen Report methods mirror fourteen events, one for
 * each stage: the stream, conversion, representation publishing and changeset publishing. Each
 * carries the ConversionType, so general and sheets runs can be told apart.
 */
using System;
using Zalsavex.Plugin.Core.Events;

namespace Zalsavex.Plugin.Core.Progress
{
    public interface IStreamProgressReporter
    {
        /// <summary>
        /// The three stream events carry only the ConversionType, wrapped in EventArgs.
        /// </summary>
        event EventHandler<EventArgs<ConversionType>> StreamStarting;
        event EventHandler<EventArgs<ConversionType>> StreamFinished;
        event EventHandler<EventArgs<ConversionType>> StreamCanceled;
        event EventHandler<ConversionStartedEventArgs> ConversionStarted;
        event EventHandler<ObjectsToConvertUpdatedEventArgs> ObjectToConvertCountUpdated;
        event EventHandler<ObjectConvertedEventArgs> ObjectConverted;
        event EventHandler<ConversionFinishedEventArgs> ConversionFinished;
        event EventHandler<ReprsPublishStartedEventArgs> RepresentationsPublishStarted;
        event EventHandler<ReprsRequestingEventArgs> RepresentationsRequesting;
        event EventHandler<ReprPublishedEventArgs> RepresentationPublished;
        event EventHandler<ReprsPublishFinishedEventArgs> RepresentationsPublishFinished;
        event EventHandler<PublishStartedEventArgs> PublishingStarted;
        event EventHandler<ChangesetPublishedEventArgs> ChangesetPublished;
        event EventHandler<PublishFinishedEventArgs> PublishingFinished;

        void ReportStartingStreaming(ConversionType conversionType);
        void ReportStreamFinished(ConversionType conversionType);
        void ReportStreamCanceled(ConversionType conversionType);
        /// <summary>
        /// Gives the starting totals of conversions and objects that later index-based reports
        /// count against.
        /// </summary>
        void ReportConversionStarted(int conversionsCount, int objectsCount, ConversionType conversionType);
        /// <summary>
        /// Carries both the indexes reached and the revised totals, so listeners get new counts
        /// together with their current position.
        /// </summary>
        void ReportObjectToConvertCountUpdated(int conversionIndex, int newConversionsCount, int objectIndex, int newObjectsCount, ConversionType conversionType);
        /// <summary>
        /// statusMessage defaults to an empty string, so callers reporting a plain success can omit
        /// it.
        /// </summary>
        void ReportObjectConverted(int conversionIndex, int index, string id, string type, ConversionType conversionType, ConversionStatus status, string statusMessage = "");
        /// <summary>
        /// Summary counts for the whole conversion run, including warning and error tallies.
        /// </summary>
        void ReportConversionFinished(int totalConversions, int totalObjects, int warnings, int errors, ConversionType conversionType);
        void ReportRepresentationsPublishingStarted(int count, ConversionType conversionType);
        /// <summary>
        /// Reports how many representations are being requested, separate from the count given when
        /// publishing starts.
        /// </summary>
        void ReportRepresentationsRequesting(int count, ConversionType conversionType);
        /// <summary>
        /// Identifies each published representation by index and Guid, with its own status.
        /// </summary>
        void ReportRepresentationPublished(int index, Guid id, ConversionType conversionType, ConversionStatus conversionStatus);
        void ReportRepresentationsPublishingFinished(ConversionType conversionType, ConversionStatus conversionStatus);
        void ReportPublishingStarted(int totalConversions, int totalObjects, ConversionType conversionType);
        /// <summary>
        /// A changeset is identified by index only, together with its status.
        /// </summary>
        void ReportChangesetPublished(int index, ConversionType conversionType, ConversionStatus conversionStatus);
        void ReportPublishingFinished(ConversionType conversionType, ConversionStatus status);
    }
}
