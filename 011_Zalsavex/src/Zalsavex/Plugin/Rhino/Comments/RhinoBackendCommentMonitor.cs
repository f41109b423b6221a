/*
 * Adapts the shared backend comment monitor to Rhino, keying comments by Guid assets taken from
 * the streaming state. It treats a comment as unsupported only when it belongs to another asset
 * and the current asset came from this document. It fetches replies through the transport unless
 * the Zalsavex 2 option is set, and it maps every comment to the current geometry asset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Transport;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Rhino.Streaming;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Rhino;
using Rhino.Geometry;
using Rhino.Display;

namespace Zalsavex.Plugin.Rhino.Comments;

internal class RhinoBackendCommentMonitor : BackendCommentMonitorBase<Guid>
{
    private readonly RhinoStreamingState streamingState;

    public RhinoBackendCommentMonitor(
        RhinoStreamingState streamingState,
        RhinoCommentsRepository commentsRepository,
        RhinoCommentOperationsScheduler operationsScheduler,
        ITransport transport,
        IBackendNotificationService notifications,
        IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
        ILogger<RhinoBackendCommentMonitor> logger
    )
        : base(commentsRepository, operationsScheduler, transport, notifications, coreOptionsMonitor, logger
    )
    {
        // The monitor starts unpaused, so it is active as soon as it is built.
        IsPaused = false;
        this.streamingState = streamingState;
    }

    protected override bool IsCommentNotSupported(DomainComment comment)
    {
        // Both conditions must hold. If the asset was not created from this document, every
        // comment is accepted whatever its parent id.
        return comment.ParentObjectId != streamingState.GeometryAsset.Id
            && streamingState.IsAssetCreatedFromThisDocument();
    }

    protected override async Task<IEnumerable<DomainComment>> GetCommentRepliesAsync(DomainComment comment)
    {
        // When this flag is set, an empty sequence is returned without calling the transport.
        if (coreOptionsMonitor.CurrentValue.IsZalsavex2)
        {
            // Zalsavex 2.0 does not support replies.
            return Enumerable.Empty<DomainComment>();
        }

        // The request uses the streaming state's comments cancellation token, so cancelling that
        // source aborts the fetch.
        return await transport.GetCommentReplies(comment.ObjectId, streamingState.Project, streamingState.CommentsCancellationTokenSource.Token);
    }

    protected override Guid GetCommentAsset(DomainComment comment)
    {
        // The comment argument is ignored, and every comment maps to the current geometry asset
        // id.
        return streamingState.GeometryAsset.Id;
    }
}
