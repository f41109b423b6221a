using Zalsavex.Plugin.Core.Comments;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Revit.Comments;

/// <summary>
/// Revit-specific comment monitor that can also pull Almetia comments.
/// Can track comments on a project's geometry and first sheets asset.
/// </summary>
internal class RevitBackendCommentMonitor : BackendCommentMonitorBase<Guid>
{
    private readonly DocumentState documentState;

    /// <summary>
    /// Instantiates a new Revit backend comment monitor.
    /// </summary>
    /// <param name="documentState">The Revit document state.</param>
    /// <param name="commentsRepository">The Revit comments repository.</param>
    /// <param name="operationScheduler">The comment operation scheduler.</param>
    /// <param name="transport">The backend transport.</param>
    /// <param name="notifications">The plugin notification service.</param>
    /// <param name="coreOptionsMonitor">The core plugin options monitor.</param>
    /// <param name="logger">The plugin logger.</param>
    public RevitBackendCommentMonitor(DocumentState documentState,
        RevitCommentsRepository commentsRepository,
        ICommentOperationScheduler operationScheduler,
        ITransport transport,
        IBackendNotificationService notifications,
        IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
        ILogger logger) 
            : base(commentsRepository, operationScheduler, transport, notifications, coreOptionsMonitor, logger)
    {
        this.documentState = documentState;
        // Monitoring starts active as soon as the monitor is built.
        IsPaused = false;
    }

    /// <summary>
    /// Requests asset Almetia comments from the backend.
    /// </summary>
    /// <remarks>
    /// Currently, geometry and first sheet set assets are supported.
    /// </remarks>
    /// <param name="cancellationToken">The task cancellation token.</param>
    public async Task RequestAlmetiaCommentsFromBackend(CancellationToken cancellationToken)
    {
        // Unpublished assets carry an empty id and are dropped; when both are empty no request is
        // sent.
        var assetIds = new[] { documentState.GeometryAsset.Id, documentState.SheetSetAsset.Id }
            .Where(id => id != Guid.Empty);
        if (assetIds.Any())
        {
            await RequestAlmetiaCommentsFromBackend(documentState.Project, assetIds, cancellationToken);
        }
    } 

    /// <summary>
    /// Called to request Almetia comments for a single (semi-primary) asset (ie. level or link).
    /// </summary>
    /// <param name="assetId">The asset id whose comments are being reported.</param>
    /// <param name="cancellationToken">The task cancellation token.</param>
    public async Task RequestAlmetiaCommentsFromBackend(Guid assetId, CancellationToken cancellationToken)
    {
        // An empty asset id means nothing is published, so the request is skipped.
        if (assetId != Guid.Empty)
        {
            await RequestAlmetiaCommentsFromBackend(documentState.Project, [assetId], cancellationToken);
        }
    }

    protected override bool IsCommentNotSupported(DomainComment comment)
    {
        return !IsCommentSupported(comment);
    }

    protected override async Task<IEnumerable<DomainComment>> GetCommentRepliesAsync(DomainComment comment)
    {
        // Under the second service mode replies are never fetched and every comment is treated as
        // having none.
        var replies = coreOptionsMonitor.CurrentValue.IsZalsavex2
            ? []
            : await transport.GetCommentReplies(comment.ObjectId, documentState.Project, 
                documentState.GetCommentsCancellationTokenSource(comment)?.Token ?? CancellationToken.None);
        
        return replies;
    }

    /// <summary>
    /// Geometry is checked before sheets; a comment matching neither maps to an empty id.
    /// </summary>
    protected override Guid GetCommentAsset(DomainComment comment)
    {
        if (IsCommentForGeometry(comment))
        {
            return documentState.GeometryAsset.Id;
        }

        if (IsCommentForPublishedView(comment))
        {
            return documentState.SheetSetAsset.Id;
        }

        return Guid.Empty;
    }

    private bool IsCommentSupported(DomainComment comment)
    {
        return IsCommentForGeometry(comment) || IsCommentForPublishedView(comment);
    }
    
    /// <summary>
    /// Checks if the provided asset ID can be used to retrieve geometry comments on the active document.
    /// </summary>
    private bool IsCommentForGeometry(DomainComment comment)
    {
        // A geometry comment counts only when the geometry asset was published from this document,
        // so comments from another document's upload are not shown here.
        return comment.ParentObjectId == documentState.GeometryAsset.Id
               && documentState.IsAssetCreatedFromThisDocument();
    }
    
    /// <summary>
    /// Checks if the provided asset ID can be used to retrieve sheet comments on the active document.
    /// </summary>
    private bool IsCommentForPublishedView(DomainComment comment)
    {
        // A sheet comment is supported only when its parent is one of the known published sheets;
        // a missing parent id never matches.
        return comment.ParentObjectId.HasValue
               && documentState.SheetSetData.Sheets.TryGet(comment.ParentObjectId.Value, out _);
    }
}
