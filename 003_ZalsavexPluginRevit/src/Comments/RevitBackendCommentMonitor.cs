/*
 * Narrows backend comment polling to the Revit document's geometry asset and sheet-set asset, and
 * decides which incoming comments belong to it. Public request methods read asset ids and the
 * project from the shared document state at call time, drop empty ids and pass the rest to the
 * base class request. For each comment the base class receives, the overrides here decide whether
 * it is supported, which asset it maps to and how its replies are loaded. A comment is kept when
 * its parent is the geometry asset or a sheet known to the sheet-set data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Comments
{
    /// <summary>
    /// Handles request made to backend for Revit comments.
    /// </summary>
    internal class RevitBackendCommentMonitor : BackendCommentMonitorBase<Guid>
    {
        /// <summary>
        /// Read on every call rather than copied, so asset ids, project and sheets set after
        /// construction are picked up by later requests.
        /// </summary>
        private readonly DocumentState documentState;

        public RevitBackendCommentMonitor(
            DocumentState documentState,
            RevitCommentsRepository commentsRepository,
            ICommentOperationScheduler operationScheduler,
            ITransport transport,
            IBackendNotificationService notifications,
            IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
            ILogger logger
        )
            : base(
                commentsRepository,
                operationScheduler,
                transport,
                notifications,
                coreOptionsMonitor,
                logger
            )
        {
            this.documentState = documentState;

            // make sure we are not paused
            IsPaused = false;
        }

        /// <summary>
        /// Makes requests for comments for all the Revit assets.
        /// </summary>
        public async Task RequestAlmetiaCommentsFromBackend(CancellationToken cancellationToken)
        {
            // Both ids are gathered and Guid.Empty is filtered out; with a geometry id set and an
            // empty sheet-set id, only the geometry id is requested.
            var assets = new [] { documentState.GeometryAsset.Id, documentState.SheetSetAsset.Id };
            var filteredAssets = assets.Where(id => id != Guid.Empty);

            // When both ids are empty, no backend request is made at all.
            if (filteredAssets.Any())
            {
                await RequestAlmetiaCommentsFromBackend(documentState.Project, filteredAssets, cancellationToken);
            }
        }

        /// <summary>
        /// Requests comments from the backend for specified asset.
        /// </summary>
        public async Task RequestAlmetiaCommentsFromBackend(Guid assetId, CancellationToken cancellationToken)
        {
            // Only request comments for non-empty assets.
            if (assetId != Guid.Empty)
            {
                await RequestAlmetiaCommentsFromBackend(documentState.Project, new [] { assetId }, cancellationToken);
            }
        }

        /// <summary>
        /// The base class asks the negative question, so the supported check below is simply
        /// inverted.
        /// </summary>
        protected override bool IsCommentNotSupported(DomainComment comment)
            => !IsCommentSupported(comment);

        protected override async Task<IEnumerable<DomainComment>> GetCommentRepliesAsync(DomainComment comment)
        {
            // With IsZalsavex2 set, replies are never fetched separately and an empty sequence is
            // returned instead.
            if(coreOptionsMonitor.CurrentValue.IsZalsavex2)
                return Enumerable.Empty<DomainComment>();
            // The cancellation token comes from the document state for this comment, falling back
            // to CancellationToken.None when no token source is returned.
            return await transport.GetCommentReplies(
                comment.ObjectId,
                documentState.Project,
                documentState.GetCommentsCancellationTokenSource(comment)?.Token ?? CancellationToken.None);
        }

        /// <summary>
        /// Geometry is checked first, so a comment matching both rules maps to the geometry asset.
        /// </summary>
        protected override Guid GetCommentAsset(DomainComment comment)
        {
            if (IsCommentForGeometry(comment))
            {
                return documentState.GeometryAsset.Id;
            }
            else if (IsCommentForPublishedView(comment))
            {
                return documentState.SheetSetAsset.Id;
            }

            // Neither rule matched, so Guid.Empty is returned to signal that the comment has no
            // asset here.
            return Guid.Empty;
        }

        private bool IsCommentSupported(DomainComment comment)
            => IsCommentForGeometry(comment) || IsCommentForPublishedView(comment);

        /// <summary>
        /// A matching parent id alone is not enough; the document-state check with false must also
        /// pass.
        /// </summary>
        private bool IsCommentForGeometry(DomainComment comment)
            => comment.ParentObjectId == documentState.GeometryAsset.Id && documentState.IsAssetCreatedFromThisDocument(false);

        /// <summary>
        /// A null parent id never matches a sheet; otherwise the parent id must be a key in the
        /// sheet-set data.
        /// </summary>
        private bool IsCommentForPublishedView(DomainComment comment)
            => comment.ParentObjectId != null && documentState.SheetSetData.Sheets.TryGet(comment.ParentObjectId.Value, out var _);
    }
}
