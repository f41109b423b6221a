using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Core.Streaming.Results
{
    /// <summary>
    /// The result of <see cref="StreamTask.Start"/>.
    /// </summary>
    public class PublishResult
    {
        /// <summary>
        /// These two results are shared instances, so callers must not expect a fresh object per
        /// use.
        /// </summary>
        public static readonly PublishResult NothingToPublish =
            new PublishResult(isNothingToPublish: true);
        /// <summary>
        /// PublishFailed carries no exception, and every one of its flags, including IsSuccess, is
        /// false.
        /// </summary>
        public static readonly PublishResult PublishFailed =
            new PublishResult(isNothingToPublish: false);

        /// <summary>
        /// Entire publish operation success.
        /// </summary>
        public bool IsSuccess { get; }

        /// <summary>
        /// Indicates whether the publish operation was cancelled.
        /// </summary>
        public bool IsCancelled { get; }

        /// <summary>
        /// Indicates that nothing needed to be (or can be) published.
        /// </summary>
        public bool IsNothingToPublish { get; }

        /// <summary>
        /// All conversion statuses.
        /// </summary>
        public IEnumerable<ChangeResult> ChangeResults { get; }

        /// <summary>
        /// Conversion results that are going to be published.
        /// </summary>
        public IEnumerable<ChangesBatchResult> Changes { get; }

        /// <summary>
        /// Exception from the failed operation.
        /// </summary>
        public Exception Exception { get; }

        /// <summary>
        /// A result built from an exception has IsSuccess and IsCancelled false and empty change
        /// lists.
        /// </summary>
        public PublishResult(Exception exception)
        {
            ChangeResults = Enumerable.Empty<ChangeResult>();
            Changes = Enumerable.Empty<ChangesBatchResult>();
            Exception = exception;
        }

        public PublishResult(bool isNothingToPublish)
        {
            IsNothingToPublish = isNothingToPublish;
            ChangeResults = Enumerable.Empty<ChangeResult>();
            Changes = Enumerable.Empty<ChangesBatchResult>();
        }

        public PublishResult(Exception exception, bool isCancelled)
        {
            ChangeResults = Enumerable.Empty<ChangeResult>();
            Changes = Enumerable.Empty<ChangesBatchResult>();
            Exception = exception;
            IsCancelled = isCancelled;
        }

        /// <summary>
        /// The change sequences are stored as given, so a null argument makes ChangeResults or
        /// Changes null.
        /// </summary>
        public PublishResult(bool isSuccess, IEnumerable<ChangeResult> changeResults,
            IEnumerable<ChangesBatchResult> changes)
        {
            IsSuccess = isSuccess;
            ChangeResults = changeResults;
            Changes = changes;
        }
    }
}
