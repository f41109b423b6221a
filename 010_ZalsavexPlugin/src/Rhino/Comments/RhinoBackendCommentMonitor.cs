using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Rhino.Streaming;

namespace Zalsavex.Plugin.Rhino.Comments;

/// <summary>
///     Monitors comments state on the Zalsavex backend for the <see cref="RhinoStreamingState"/>'s project
///     and geometry assets, and notifies listeners when it changes.
/// </summary>
internal class RhinoBackendCommentMonitor : BackendCommentMonitorBase<Guid>
{
    /// <summary>
    /// Supplies the project, geometry asset and cancellation token for every backend call made
    /// here.
    /// </summary>
    private readonly RhinoStreamingState streamingState;

    public RhinoBackendCommentMonitor(
        RhinoStreamingState streamingState,
        RhinoCommentsRepository commentsRepository,
        RhinoCommentOperationsScheduler operationsScheduler,
        ITransport transport,
        IBackendNotificationService notifications,
        IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
        ILogger<RhinoBackendCommentMonitor> logger)
        : base(commentsRepository, operationsScheduler, transport, notifications, coreOptionsMonitor, logger)
    {
        // Rhino doesn't pause the comment monitor as other apps do (e.g. to avoid recursion in events),
        // so we need to explicitly opt out of pausing.
        IsPaused = false;

        this.streamingState = streamingState;
    }

    /// <summary>
    /// Reports a comment as unsupported only when both hold: it hangs off an object other than the
    /// current geometry asset, and that asset was created from this document.
    /// </summary>
    protected override bool IsCommentNotSupported(DomainComment comment)
    {
        // For comments that aren't children of the current file, don't support their operations
        // if our current streaming asset was created from this document.
        return comment.ParentObjectId != streamingState.GeometryAsset.Id && streamingState.IsAssetCreatedFromThisDocument();
    }

    /// <summary>
    /// Replies are fetched only when the core options say this is not Zalsavex 2; otherwise the result
    /// is an empty list and the transport is never called.
    /// </summary>
    protected override async Task<IEnumerable<DomainComment>> GetCommentRepliesAsync(DomainComment comment) => coreOptionsMonitor.CurrentValue.IsZalsavex2
        ? []
        : await transport.GetCommentReplies(comment.ObjectId, streamingState.Project, streamingState.CommentsCancellationTokenSource.Token);

    /// <summary>
    /// Every comment maps to the current geometry asset, whatever its own parent object is.
    /// </summary>
    protected override Guid GetCommentAsset(DomainComment comment) => streamingState.GeometryAsset.Id;
}
