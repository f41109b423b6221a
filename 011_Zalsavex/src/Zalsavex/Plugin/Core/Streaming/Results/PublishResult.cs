/*
 * Outcome of a publish, built by one of four constructors that each set a different subset of
 * members. Only the four-argument constructor can report success or the Zalsavex2 flag. The
 * exception constructors and the nothing-to-publish constructor leave IsSuccess false and give
 * empty change and changeset lists, so callers can enumerate those lists without null checks.
 */
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Streaming.Results;

public class PublishResult
{
    public bool IsSuccess { get; }
    public bool IsCancelled { get; }
    public bool IsNothingToPublish { get; }
    public bool IsZalsavex2 { get; }
    public IEnumerable<ChangeResult> ChangeResults { get; }

    /// <summary>
    /// List of successfully published changesets with their IDs and produced/updated artifacts.
    /// Used to commit changes locally for future diffing.
    /// </summary>
    public IReadOnlyList<PublishedChangeset> PublishedChangesets { get; }

    public Exception? Exception { get; }
    /// <summary>
    /// Both shared instances come from the bool constructor: each leaves IsSuccess false and
    /// Exception null, and they differ only in IsNothingToPublish.
    /// </summary>
    public static readonly PublishResult NothingToPublish = new(true);
    public static readonly PublishResult PublishFailed = new(false);

    public PublishResult(Exception exception)
    {
        ChangeResults = [];
        PublishedChangesets = [];
        Exception = exception;
    }

    public PublishResult(bool isNothingToPublish)
    {
        IsNothingToPublish = isNothingToPublish;
        ChangeResults = [];
        PublishedChangesets = [];
    }

    public PublishResult(Exception exception, bool isCancelled)
    {
        ChangeResults = [];
        PublishedChangesets = [];
        Exception = exception;
        IsCancelled = isCancelled;
    }

    /// <summary>
    /// The only constructor that can set IsSuccess or IsZalsavex2.
    /// </summary>
    public PublishResult(
        bool isSuccess,
        bool isZalsavex2,
        IEnumerable<ChangeResult> changeResults,
        IReadOnlyList<PublishedChangeset> publishedChangesets)
    {
        IsSuccess = isSuccess;
        IsZalsavex2 = isZalsavex2;
        ChangeResults = changeResults;
        PublishedChangesets = publishedChangesets;
    }
}
