/*
 * Describes the outcome of one publish run. Failure, cancellation and nothing-to-publish results
 * carry empty change and changeset collections and leave IsSuccess false. Only the four-argument
 * constructor supplies real changes, changesets and the success and Zalsavex2 flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Core.Streaming.Results;

public class PublishResult
{
    public PublishResult(Exception? exception)
    {
        ChangeResults = Enumerable.Empty<ChangeResult>();
        PublishedChangesets = Array.Empty<PublishedChangeset>();
        Exception = exception;
    }

    public PublishResult(bool isNothingToPublish)
    {
        IsNothingToPublish = isNothingToPublish;
        ChangeResults = Enumerable.Empty<ChangeResult>();
        PublishedChangesets = Array.Empty<PublishedChangeset>();
    }

    public PublishResult(Exception? exception, bool isCancelled)
    {
        ChangeResults = Enumerable.Empty<ChangeResult>();
        PublishedChangesets = Array.Empty<PublishedChangeset>();
        Exception = exception;
        IsCancelled = isCancelled;
    }

    public PublishResult(bool isSuccess, bool isZalsavex2, IEnumerable<ChangeResult> changeResults, IReadOnlyList<PublishedChangeset> publishedChangesets)
    {
        IsSuccess = isSuccess;
        IsZalsavex2 = isZalsavex2;
        ChangeResults = changeResults;
        PublishedChangesets = publishedChangesets;
    }

    public bool IsSuccess { get; }
    public bool IsCancelled { get; }
    public bool IsNothingToPublish { get; }
    public bool IsZalsavex2 { get; }

    public IEnumerable<ChangeResult> ChangeResults { get; }

    public IReadOnlyList<PublishedChangeset> PublishedChangesets { get; }

    public Exception? Exception { get; }

    /// <summary>
    /// A single shared instance, reused wherever it is referenced.
    /// </summary>
    public static readonly PublishResult NothingToPublish = new PublishResult(true);
    /// <summary>
    /// The literal false selects the bool constructor, so this result has no exception and every
    /// flag false.
    /// </summary>
    public static readonly PublishResult PublishFailed = new PublishResult(false);
}
