/*
 * Turns comment events into operation objects queued through the base class Schedule, covering
 * three groups. Local operations change Revit graphics and the repository, reply operations touch
 * only the repository, and backend operations send changes through the transport. Before
 * scheduling a create or modify, a domain comment becomes a RevitComment whose view and comment
 * type depend on whether its parent is a known sheet with a resolvable view. Document state is
 * looked up from the manager on each use. When an operation fails, a user-facing error dialog is
 * chosen by its type.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Models.Sheets;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using Zalsavex.Plugin.UI.Utilities;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace Zalsavex.Plugin.Revit.Comments
{
    internal class RevitCommentOperationsScheduler : CommentOperationsSchedulerBase
    {
        private readonly Document revitDocument;
        private readonly ICommentGraphicsManager commentGraphicsManager;
        private readonly RevitCommentsRepository repository;
        private readonly IServiceProvider serviceProvider;
        private readonly ModalsHelper modalsHelper;
        private readonly DocumentStateManager documentStateManager;
        /// <summary>
        /// Passed on as the editor-opening callback for newly initialised comments, and to the
        /// modify and icon-refresh operations.
        /// </summary>
        private readonly IRevitCommentEditorIntegration revitCommentEditorIntegration;
        
        /// <summary>
        /// Construct a new RevitCommentOperationsScheduler object.
        /// </summary>
        public RevitCommentOperationsScheduler(
            Document revitDocument,
            ICommentGraphicsManager commentGraphicsManager,
            RevitCommentsRepository repository,
            ITransport transport,
            IServiceProvider serviceProvider,
            ModalsHelper modalsHelper,
            DocumentStateManager documentStateManager,
            IRevitCommentEditorIntegration revitCommentEditorIntegration,
            ILogger logger
        ) : base(transport, logger)
        {
            // Transport and logger go to the base class, so they are only null-checked here and
            // not stored in fields.
            transport.ThrowIfNull(nameof(transport));
            logger.ThrowIfNull(nameof(logger));
            
            this.revitDocument = revitDocument.ThrowIfNull(nameof(revitDocument));
            this.commentGraphicsManager = commentGraphicsManager.ThrowIfNull(nameof(commentGraphicsManager));
            this.repository = repository.ThrowIfNull(nameof(repository));
            this.serviceProvider = serviceProvider.ThrowIfNull(nameof(serviceProvider));
            this.modalsHelper = modalsHelper.ThrowIfNull(nameof(modalsHelper));
            this.documentStateManager = documentStateManager.ThrowIfNull(nameof(documentStateManager));
            this.revitCommentEditorIntegration = revitCommentEditorIntegration.ThrowIfNull(nameof(revitCommentEditorIntegration));
        }

        /// <summary>
        /// Resolved through the manager on every access, so each scheduling call uses the state
        /// current at that moment.
        /// </summary>
        private DocumentState DocumentState => documentStateManager[revitDocument];

        public override void CreateCommentsBatch(IEnumerable<(DomainComment, List<DomainComment>, CommentSources)> comments)
        {
            // Captured once so every comment in the batch is built against the same state and unit
            // scale.
            var documentState = DocumentState;

            var revitComments = new List<(RevitComment, SheetAsset)>();
            foreach (var (domainComment, replies, sources) in comments)
            {
                revitComments.Add(BuildRevitComment(domainComment, replies, sources, documentState));
            }

            // An empty input, or one with no entries, schedules nothing.
            if (revitComments.Count == 0)
                return;

            // A single batch operation carries every built comment and its linked sheet, which may
            // be null, together with the document unit scale.
            Schedule(
                new CreateCommentsBatchOperation(
                    revitDocument,
                    revitComments,
                    documentState.Units.ToDocumentScale,
                    commentGraphicsManager,
                    repository,
                    serviceProvider.GetRequiredService<ILogger<CreateCommentsBatchOperation>>()));
        }

        public override void CreateComment(DomainComment rootComment, List<DomainComment> replies, CommentSources sources)
        {
            // The log entry includes the comment text as well as its id.
            logger.LogDebug("Requesting comment creation {ObjectId} {Content}.",
                rootComment.ObjectId, rootComment.Content);

            var documentState = DocumentState;

            (RevitComment revitComment, SheetAsset linkedSheet) = BuildRevitComment(rootComment, replies, sources, documentState);
            Schedule(
                new CreateCommentOperation(
                    revitComment,
                    linkedSheet,
                    documentState.Units.ToDocumentScale,
                    commentGraphicsManager,
                    repository,
                    serviceProvider.GetRequiredService<ILogger<CreateCommentOperation>>()));
        }

        public override void ModifyComment(
            PluginComment existingPluginComment,
            DomainComment rootComment,
            List<DomainComment> replies,
            CommentSources sources)
        {
            // The stored comment's parent is compared with the incoming one to choose between
            // recreating, updating in place or creating.
            var revitComment = existingPluginComment.ToRevitComment();

            // Comment needs to be recreated when it is moved to another view.
            // For instance, when it is inserted in, or removed from a sheet.
            if (revitComment.RootComment != null && revitComment.RootComment.ParentObjectId != rootComment.ParentObjectId)
            {
                logger.LogInformation(
                    "The comment changed parent from {OldParent} to {NewParent}. Recreating the comment.",
                    revitComment.RootComment.ParentObjectId,
                    rootComment.ParentObjectId);
                DeleteComment(revitComment);
                CreateComment(rootComment, replies, sources);

                return;
            }

            // When graphics are already registered for the root comment id, they are updated in
            // place instead of being rebuilt.
            if (revitComment.RootCommentId != null && commentGraphicsManager.HasGraphics(revitComment.RootCommentId.Value))
            {
                ApplyCommentUpdate(revitComment, rootComment, sources);
                return;
            }

            // If comment graphics are not visible, still notify repository about comment update.
            // This is needed to receive updates about comments in backend boards when the active revit view doesn't include comments.
            if (commentGraphicsManager.ShowComments)
            {
                CreateComment(rootComment, replies, sources);
            }
            else
            {
                ApplyCommentUpdate(revitComment, rootComment, sources);
            }
        }

        public override void DeleteComment(PluginComment existingPluginComment)
        {
            // Removes both the graphics and the repository entry through one scheduled operation.
            Schedule(
                new DeleteCommentOperation(
                    existingPluginComment.ToRevitComment(),
                    commentGraphicsManager,
                    repository,
                    serviceProvider.GetRequiredService<ILogger<DeleteCommentOperation>>()));
        }

        /// <summary>
        /// Reply operations go only to the repository; no graphics operation is scheduled for them.
        /// </summary>
        public override void CreateReply(PluginComment existingPluginComment, DomainComment reply)
            => Schedule(new CreateReplyRepositoryOperation(repository, existingPluginComment, reply, null));

        public override void ModifyReply(PluginComment existingPluginComment, DomainComment reply)
            => Schedule(new ModifyReplyRepositoryOperation(repository, existingPluginComment, reply, null));

        public override void DeleteReply(PluginComment existingPluginComment, DomainComment reply)
            => Schedule(new DeleteReplyRepositoryOperation(repository, existingPluginComment, reply));

        public override void CreateCommentOnBackend(PluginComment pluginComment,
            DomainProject project,
            Guid assetId,
            Guid? boardId = null)
        {
            // Backend operations work through the transport with the project and asset id, while
            // the repository is also passed in.
            Schedule(
                new CreateCommentBackendOperation(
                    repository,
                    pluginComment,
                    transport,
                    project,
                    assetId,
                    boardId, null));
        }

        public override void ModifyCommentOnBackend(PluginComment pluginComment,
            PluginComment prevPluginComment,
            DomainProject project,
            Guid assetId,
            Guid? boardId = null)
        {
            Schedule(
                new ModifyCommentBackendOperation(
                    repository,
                    pluginComment,
                    transport,
                    project,
                    assetId,
                    boardId, null));
        }

        public override void ModifyReplyOnBackend(PluginComment pluginComment,
            DomainComment reply,
            DomainProject project,
            Guid assetId,
            Guid? boardId = null)
        {
            Schedule(
                new ModifyReplyBackendOperation(
                    repository,
                    pluginComment,
                    reply,
                    transport,
                    project,
                    assetId,
                    boardId, null));
        }

        /// <summary>
        /// Deletes a comment from backend
        /// </summary>
        /// <param name="pluginComment">The comment to be deleted</param>
        /// <param name="project">The backend project the comment is in</param>
        /// <param name="assetId">The backend asset the comment is for</param>
        public override void DeleteCommentOnBackend(PluginComment pluginComment,
            DomainProject project,
            Guid assetId)
        {
            Schedule(
                new DeleteCommentBackendOperation(
                    repository,
                    pluginComment,
                    transport,
                    project,
                    assetId, null));
        }

        public override void CreateReplyOnBackend(PluginComment pluginComment,
            DomainComment reply,
            DomainProject project,
            Guid assetId)
        {
            // The board id is left at its default here, unlike the create and modify comment
            // calls, which pass the caller's board id.
            Schedule(
                new CreateReplyBackendOperation(
                    repository,
                    pluginComment,
                    reply,
                    transport,
                    project,
                    assetId, default, null));
        }

        public override void DeleteReplyOnBackend(PluginComment pluginComment,
            DomainComment reply,
            DomainProject project,
            Guid assetId)
        {
            Schedule(
                new DeleteReplyBackendOperation(
                    repository,
                    pluginComment,
                    reply,
                    transport,
                    project,
                    assetId, null));
        }

        /// <summary>
        /// Initialises a new comment's graphics and hands over the editor-opening callback.
        /// </summary>
        public void InitComment(RevitComment pluginComment)
        {
            Schedule(
                new InitCommentOperation(
                    pluginComment,
                    commentGraphicsManager,
                    repository,
                    revitCommentEditorIntegration.OpenEditorForComment,
                    serviceProvider.GetRequiredService<ILogger<InitCommentOperation>>()));
        }

        /// <summary>
        /// Removes graphics for all given comments in one batch operation.
        /// </summary>
        public void RemoveCommentGraphics(IList<RevitComment> revitComments)
        {
            Schedule(
                new RemoveCommentsBatchOperation(
                    revitDocument,
                    revitComments,
                    commentGraphicsManager,
                    repository,
                    serviceProvider.GetRequiredService<ILogger<RemoveCommentsBatchOperation>>()));
        }
        
        /// <summary>
        /// Both the previous and the new sheet are passed so the operation has the layout on each
        /// side of a 2D comment's move.
        /// </summary>
        public void Scale2DCommentOnBackend(PluginComment pluginComment, DomainProject project, Guid assetId, SheetAsset oldSheet, SheetAsset newSheet)
        {
            Schedule(
                new Scale2DCommentOperation(
                    repository,
                    pluginComment,
                    transport,
                    project,
                    assetId,
                    null,
                    null,
                    oldSheet,
                    newSheet));
        }

        /// <summary>
        /// Reregisters graphics for the whole list in one batch operation.
        /// </summary>
        public void ReregisterAllGraphics(IList<RevitComment> revitComments)
        {
            Schedule(
                new ReregisterAllGraphicsOperation(
                    revitDocument,
                    revitComments,
                    commentGraphicsManager,
                    repository,
                    serviceProvider.GetRequiredService<ILogger<ReregisterAllGraphicsOperation>>()));
        }

        /// <summary>
        /// Redraws a single comment's icon, using the editor integration.
        /// </summary>
        public void RefreshCommentIcon(RevitComment revitComment)
        {
            Schedule(
                new RefreshCommentIconOperation(
                    revitComment,
                    commentGraphicsManager,
                    repository,
                    revitCommentEditorIntegration));
        }

        /// <summary>
        /// Only failures with a non-blank message show a modal; operations not matched in
        /// GetErrorMessage yield null and stay silent.
        /// </summary>
        protected override void HandleFailedOperationError(ICommentOperation operation)
        {
            string errorMessage = GetErrorMessage(operation);
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                modalsHelper.ShowOk(UIStrings.ErrorDialogTitle, errorMessage);
            }
        }

        /// <summary>
        /// Extract domain comment, replies, and ALMETIA objects to return an instance of RevitComment
        /// </summary>
        /// <param name="rootComment">Comment to convert</param>
        /// <param name="replies">Replies to the comment</param>
        /// <param name="sources">The sources this comment has been received from.</param>
        /// <param name="documentState">The document state.</param>
        private (RevitComment, SheetAsset) BuildRevitComment(DomainComment rootComment, List<DomainComment> replies, CommentSources sources, DocumentState documentState)
        {
            // Every condition must hold: a parent id that is neither null nor empty, a matching
            // sheet, and a sheet view id that resolves to a View element. Example: a parent id
            // naming a sheet whose view is missing from the document falls through to the 3D
            // branch.
            if (rootComment.ParentObjectId != null &&
                rootComment.ParentObjectId != Guid.Empty &&
                documentState.SheetSetData.Sheets.TryGet(rootComment.ParentObjectId.Value, out var linkedSheet) &&
                documentState.Document.GetElement(linkedSheet.ViewId) is View linkedView)
            {
                // A view that is not 3D gives a 2D comment; a 3D view linked to a sheet gives a
                // partially 3D one.
                var commentType = linkedView.IsNot3D() ? CommentType.TwoD : CommentType.PartiallyThreeD;
                // The position is left at default(XYZ) in both branches, and the sheet is returned
                // alongside the comment for the create operations.
                return (new RevitComment(
                    revitDocument,
                    linkedView.Id,
                    commentType,
                    default(XYZ),
                    rootComment,
                    replies)
                { Sources = sources },
                    linkedSheet);
            }

            // Fallback for comments with no usable sheet: no view id, a 3D type and a null sheet.
            return (new RevitComment(
                revitDocument,
                ElementId.InvalidElementId,
                CommentType.ThreeD,
                default(XYZ),
                rootComment,
                replies)
            { Sources = sources },
                null);
        }

        private void ApplyCommentUpdate(
            RevitComment revitComment, 
            DomainComment rootComment, 
            CommentSources sources)
        {
            // Evaluated before RootComment and Sources are overwritten below, so it runs against
            // the comment's state from before this update.
            bool requireUpdate = revitComment.RequireUpdate(rootComment);
                
            revitComment.RootComment = rootComment;
            revitComment.Sources = sources;

            if (requireUpdate)
            {
                ScheduleModifyCommentOperation(revitComment, rootComment);
            }
            else
            {
                // When no visible change is needed, the repository record is updated directly
                // rather than through a scheduled operation.
                repository.Modify(revitComment);
            }
        }

        /// <summary>
        /// Schedule a comment modify operation.
        /// </summary>
        private void ScheduleModifyCommentOperation(RevitComment revitComment, DomainComment rootComment)
        {
            var documentState = DocumentState;

            // The sheet stays null when the parent id is null, empty or not a known sheet. Unlike
            // BuildRevitComment, the sheet's view does not have to resolve.
            SheetAsset sheet = null;
            if (rootComment.ParentObjectId != null &&
                rootComment.ParentObjectId != Guid.Empty &&
                documentState.SheetSetData.Sheets.TryGet(rootComment.ParentObjectId.Value, out SheetAsset foundSheet))
            {
                sheet = foundSheet;
            }

            Schedule(
                new ModifyCommentOperation(
                    revitComment,
                    sheet,
                    documentState.Units.ToDocumentScale,
                    revitCommentEditorIntegration,
                    commentGraphicsManager,
                    repository,
                    serviceProvider.GetRequiredService<ILogger<ModifyCommentOperation>>()));
        }

        /// <summary>
        /// Gets an error message to show based on a failed operation
        /// </summary>
        private static string GetErrorMessage(ICommentOperation operation)
        {
            // Create-comment, create-reply and delete-reply failures quote comment text in the
            // message, while a failed comment modify shows a fixed message about the comment
            // position.
            return operation switch
            {
                CreateCommentBackendOperation createCommentOperation 
                    => string.Format(UIStrings.UserMessage_FailedToSendComment, createCommentOperation.Comment.RootComment.Content),
                CreateReplyBackendOperation createReplyOperation 
                    => string.Format(UIStrings.UserMessage_FailedToSendReplyToComment, createReplyOperation.Reply.Content, createReplyOperation.Comment.RootComment.Content),
                DeleteReplyBackendOperation deleteReplyOperation 
                    => string.Format(UIStrings.UserMessage_FailedToDeleteReplyToComment, deleteReplyOperation.Reply.Content, deleteReplyOperation.Comment.RootComment.Content),
                ModifyCommentBackendOperation metadataOperation 
                    => UIStrings.UserMessage_FailedToUpdateCommentPosition,
                _ => null
            };
        }
    }
}
