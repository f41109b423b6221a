/*
 * Reports the progress of a streaming run through seventeen events, each paired with a Report
 * method whose name matches it. Every method and event carries the ConversionType. Listeners can
 * therefore tell apart progress from different conversion kinds. The stages named are the stream
 * itself (starting, finished, canceled), annotation extraction across views, object conversion,
 * representation publishing, and changeset publishing. Most stages have a started and a finished
 * member with per-item reports between them.
 */
using System;
using Zalsavex.Plugin.Core.Events;

namespace Zalsavex.Plugin.Core.Progress;

public interface IStreamProgressReporter
{
    event EventHandler<EventArgs<ConversionType>> StreamStarting;
    event EventHandler<EventArgs<ConversionType>> StreamFinished;
    event EventHandler<EventArgs<ConversionType>> StreamCanceled;
    event EventHandler<AnnotationExtractionStartedEventArgs> AnnotationExtractionStarted;
    event EventHandler<AnnotationExtractedEventArgs> AnnotationExtracted;
    event EventHandler<AnnotationExtractionFinishedEventArgs> AnnotationExtractionFinished;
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

    void ReportAnnotationExtractionStarted(int viewsCount, ConversionType conversionType);

    /// <summary>
    /// Carries the index within viewsCount, so listeners can show progress such as view 3 of 10.
    /// </summary>
    void ReportAnnotationExtracted(
        int index,
        int viewsCount,
        string viewId,
        string viewName,
        ConversionType conversionType
    );

    void ReportAnnotationExtractionFinished(int viewsCount, ConversionType conversionType);

    void ReportConversionStarted(
        int conversionsCount,
        int objectsCount,
        ConversionType conversionType
    );

    /// <summary>
    /// Sends new conversion and object totals together with the current indices. Totals announced
    /// by ReportConversionStarted can therefore be revised while conversion is under way.
    /// </summary>
    void ReportObjectToConvertCountUpdated(
        int conversionIndex,
        int newConversionsCount,
        int objectIndex,
        int newObjectsCount,
        ConversionType conversionType
    );

    /// <summary>
    /// statusMessage defaults to an empty string, so callers that report a status without detail
    /// can omit it.
    /// </summary>
    void ReportObjectConverted(
        int conversionIndex,
        int index,
        string id,
        string type,
        ConversionType conversionType,
        ConversionStatus status,
        string statusMessage = ""
    );

    /// <summary>
    /// Closes the conversion stage with final totals and separate warning and error counts.
    /// </summary>
    void ReportConversionFinished(
        int totalConversions,
        int totalObjects,
        int warnings,
        int errors,
        ConversionType conversionType
    );

    void ReportRepresentationsPublishingStarted(int count, ConversionType conversionType);

    void ReportRepresentationsRequesting(int count, ConversionType conversionType);

    void ReportRepresentationPublished(
        int index,
        Guid id,
        ConversionType conversionType,
        ConversionStatus conversionStatus
    );

    void ReportRepresentationsPublishingFinished(
        ConversionType conversionType,
        ConversionStatus conversionStatus
    );

    void ReportPublishingStarted(
        int totalConversions,
        int totalObjects,
        ConversionType conversionType
    );

    /// <summary>
    /// changesetId is optional and defaults to null. A changeset can therefore be reported with its
    /// status even when it has no id.
    /// </summary>
    void ReportChangesetPublished(
        int index,
        ConversionType conversionType,
        ConversionStatus conversionStatus,
        Guid? changesetId = null
    );

    void ReportPublishingFinished(ConversionType conversionType, ConversionStatus status);
}
