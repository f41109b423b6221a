/*
 * Turns comment events into queued operations that are handed to the base scheduler's Schedule.
 * Domain comments become RevitComment instances here. A comment whose parent is a known sheet with
 * a resolvable view is drawn in 2D on that view, and anything else is 3D. Graphics operations get
 * the document's scale converter from the per-document state. Reply changes go only to the
 * repository, and backend operations go through the transport. Operations that fail may raise an
 * error dialog.
 */
using System;
using System.Collections.Generic;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using Autodesk.Revit.DB;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.Models.Sheets;
using Zalsavex.Plugin.UI.Utilities;

namespace Zalsavex.Plugin.Revit.Comments;

internal class RevitCommentOperationsScheduler : CommentOperationsSchedulerBase
{
    private readonly Document revitDocument;
    private readonly ICommentGraphicsManager commentGraphicsManager;
    private readonly RevitCommentsRepository repository;
    private readonly IServiceProvider serviceProvider;
    private readonly ModalsHelper modalsHelper;
    private readonly DocumentStateManager documentStateManager;
    private readonly IRevitCommentEditorIntegration revitCommentEditorIntegration;
    /// <summary>
    /// Read from the manager on each access, so every call works with the state currently held for
    /// this document.
    /// </summary>
    private DocumentState DocumentState => documentStateManager[revitDocument];

    public RevitCommentOperationsScheduler(
        Document revitDocument,
        ICommentGraphicsManager commentGraphicsManager,
        RevitCommentsRepository repository,
        ITransport transport,
        IServiceProvider serviceProvider,
        ModalsHelper modalsHelper,
        DocumentStateManager documentStateManager,
        IRevitCommentEditorIntegration revitCommentEditorIntegration,
        ILogger logger) : base(transport, logger)
    {
        // The base constructor has already received these two; here they are only checked.
        transport.ThrowIfNull();
        logger.ThrowIfNull();

        this.revitDocument = revitDocument.ThrowIfNull();
        this.commentGraphicsManager = commentGraphicsManager.ThrowIfNull();
        this.repository = repository.ThrowIfNull();
        this.serviceProvider = serviceProvider.ThrowIfNull();
        this.modalsHelper = modalsHelper.ThrowIfNull();
        this.documentStateManager = documentStateManager.ThrowIfNull();
        this.revitCommentEditorIntegration = revitCommentEditorIntegration.ThrowIfNull();
    }

    /// <summary>
    /// Every comment is built before anything is scheduled, and all of them are queued as one batch
    /// operation together with the sheet each resolved to.
    /// </summary>
    public override void CreateCommentsBatch(IEnumerable<(DomainComment Root, List<DomainComment> Replies, CommentSources Sources)> comments)
    {
        // Taken once so every comment in the batch is built against the same sheet set and scaled
        // with the same converter.
        DocumentState documentState = DocumentState;
        var revitComments = new List<(RevitComment Comment, SheetAsset? PrevSheet)>();
        foreach ((DomainComment rootComment, List<DomainComment> replies, CommentSources sources) in comments)
        {
            revitComments.Add(BuildRevitComment(rootComment, replies, sources, documentState));
        }

        // An empty input schedules nothing.
        if (revitComments.Count == 0)
        {
            return;
        }

        Schedule(new CreateCommentsBatchOperation(
            revitDocument,
            revitComments,
            documentState.Units.ToDocumentScale,
            commentGraphicsManager,
            repository,
            serviceProvider.GetRequiredService<ILogger<CreateCommentsBatchOperation>>()));
    }

    /// <summary>
    /// Uses the same 2D/3D resolution as the batch path, but queues one create operation for the
    /// single comment.
    /// </summary>
    public override void CreateComment(DomainComment rootComment, List<DomainComment>? replies, CommentSources sources)
    {
        logger.LogDebug("Requesting comment creation {ObjectId} {Content}.", rootComment.ObjectId, rootComment.Content);
        DocumentState documentState = DocumentState;
        (RevitComment revitComment, SheetAsset? sheet) = BuildRevitComment(rootComment, replies, sources, documentState);
        Schedule(new CreateCommentOperation(
            revitComment,
            sheet,
            documentState.Units.ToDocumentScale,
            commentGraphicsManager,
            repository,
            serviceProvider.GetRequiredService<ILogger<CreateCommentOperation>>()));
    }


    /// <summary>
    /// Chooses among recreate, in-place update and fresh graphics. For example, a comment moved
    /// from one sheet to another has a new parent id, so it is deleted and created again.
    /// </summary>
    public override void ModifyComment(PluginComment existingPluginComment, DomainComment rootComment, List<DomainComment>? replies, CommentSources sources)
    {
        RevitComment revitComment = existingPluginComment.ToRevitComment();

        // If the comment changed spaces,
        // we need to recreate the comment.
        if (revitComment.RootComment is not null &&
            revitComment.RootComment.ParentObjectId != rootComment.ParentObjectId)
        {
            logger.LogInformation(
                "The comment changed parent from {OldParent} to {NewParent}." +
                " Recreating the comment.",
                revitComment.RootComment.ParentObjectId,
                rootComment.ParentObjectId);

            // The delete is queued ahead of the create, so it runs against the old comment before
            // the new one is built.
            DeleteComment(revitComment);
            CreateComment(rootComment, replies, sources);
            return;
        }

        // Graphics are already registered for this root id, so the existing comment is updated in
        // place.
        if (revitComment.RootCommentId.HasValue && commentGraphicsManager.HasGraphics(revitComment.RootCommentId.Value))
        {
            ApplyCommentUpdate(revitComment, rootComment, sources);
        }
        else if (commentGraphicsManager.ShowComments)
        {
            // Ensure graphic was not removed because of overlap limit.
            CreateComment(rootComment, replies, sources);
        }
        else
        {
            // Comments are hidden, so no graphics are created; only the stored data is brought up
            // to date.
            ApplyCommentUpdate(revitComment, rootComment, sources);
        }
    }

    /// <summary>
    /// Graphics and the repository entry are both handed to one queued delete operation.
    /// </summary>
    public override void DeleteComment(PluginComment existingPluginComment)
    {
        Schedule(new DeleteCommentOperation(
            existingPluginComment.ToRevitComment(),
            commentGraphicsManager,
            repository,
            serviceProvider.GetRequiredService<ILogger<DeleteCommentOperation>>()));
    }

    /// <summary>
    /// Reply operations touch only the repository, because replies have no graphics of their own.
    /// </summary>
    public override void CreateReply(PluginComment existingPluginComment, DomainComment reply)
    {
        Schedule(new CreateReplyRepositoryOperation(repository, existingPluginComment, reply, null));
    }

    public override void ModifyReply(PluginComment existingPluginComment, DomainComment reply)
    {
        Schedule(new ModifyReplyRepositoryOperation(repository, existingPluginComment, reply, null));
    }

    public override void DeleteReply(PluginComment existingPluginComment, DomainComment reply)
    {
        Schedule(new DeleteReplyRepositoryOperation(repository, existingPluginComment, reply));
    }

    /// <summary>
    /// Backend operations carry the transport, project and asset id so they can reach the server
    /// when they run.
    /// </summary>
    public override void CreateCommentOnBackend(PluginComment pluginComment, DomainProject project, Guid assetId, Guid? boardId = null)
    {
        Schedule(new CreateCommentBackendOperation(
            repository,
            pluginComment,
            transport,
            project,
            assetId,
            boardId,
            null));
    }

    public override void ModifyCommentOnBackend(PluginComment pluginComment, PluginComment prevPluginComment, DomainProject project, Guid assetId, Guid? boardId = null)
    {
        Schedule(new ModifyCommentBackendOperation(
            repository,
            pluginComment,
            transport,
            project,
            assetId,
            boardId,
            null));
    }

    public override void ModifyReplyOnBackend(PluginComment pluginComment, DomainComment reply, DomainProject project, Guid assetId, Guid? boardId = null)
    {
        Schedule(new ModifyReplyBackendOperation(
            repository,
            pluginComment,
            reply,
            transport,
            project,
            assetId,
            boardId,
            null));
    }

    public override void DeleteCommentOnBackend(PluginComment pluginComment, DomainProject project, Guid assetId)
    {
        Schedule(new DeleteCommentBackendOperation(
            repository,
            pluginComment,
            transport,
            project,
            assetId,
            null));
    }

    public override void CreateReplyOnBackend(PluginComment pluginComment, DomainComment reply, DomainProject project, Guid assetId)
    {
        Schedule(new CreateReplyBackendOperation(
            repository,
            pluginComment,
            reply,
            transport,
            project,
            assetId,
            default,
            null));
    }

    public override void DeleteReplyOnBackend(PluginComment pluginComment, DomainComment reply, DomainProject project, Guid assetId)
    {
        Schedule(new DeleteReplyBackendOperation(
            repository,
            pluginComment,
            reply,
            transport,
            project,
            assetId,
            null));
    }

    /// <summary>
    /// The editor's open method is passed as a callback for the operation to invoke once the
    /// comment is set up.
    /// </summary>
    public void InitComment(RevitComment pluginComment)
    {
        Schedule(new InitCommentOperation(
            pluginComment,
            commentGraphicsManager,
            repository,
            revitCommentEditorIntegration.OpenEditorForComment,
            serviceProvider.GetRequiredService<ILogger<InitCommentOperation>>()));
    }

    /// <summary>
    /// Unlike DeleteComment, this takes a list and goes through the batch removal operation.
    /// </summary>
    public void RemoveCommentGraphics(IList<RevitComment> revitComments)
    {
        Schedule(new RemoveCommentsBatchOperation(
            revitDocument,
            revitComments,
            commentGraphicsManager,
            repository,
            serviceProvider.GetRequiredService<ILogger<RemoveCommentsBatchOperation>>()));
    }

    /// <summary>
    /// Both the old and the new sheet are passed so the operation can rescale a 2D comment between
    /// them.
    /// </summary>
    public void Scale2DCommentOnBackend(
        PluginComment pluginComment,
        DomainProject project,
        Guid assetId,
        SheetAsset oldSheet,
        SheetAsset newSheet)
    {
        Schedule(new Scale2DCommentOperation(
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

    public void ReregisterAllGraphics(IList<RevitComment> revitComments)
    {
        Schedule(new ReregisterAllGraphicsOperation(
            revitDocument,
            revitComments,
            commentGraphicsManager,
            repository,
            serviceProvider.GetRequiredService<ILogger<ReregisterAllGraphicsOperation>>()));
    }

    public void RefreshCommentIcon(RevitComment revitComment)
    {
        Schedule(new RefreshCommentIconOperation(
            revitComment,
            commentGraphicsManager,
            repository,
            revitCommentEditorIntegration));
    }

    /// <summary>
    /// A dialog is shown only for the operation types that GetErrorMessage maps to text; every
    /// other failure stays silent.
    /// </summary>
    protected override void HandleFailedOperationError(ICommentOperation operation)
    {
        var errorMessage = GetErrorMessage(operation);
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            modalsHelper.ShowOk(UIStrings.ErrorDialogTitle, errorMessage);
        }
    }

    /// <summary>
    /// A comment is 2D only when its parent id is set, non-empty, found in the sheet set, and that
    /// sheet's ViewId resolves to a View. For example, a parent sheet whose view is 3D yields
    /// PartiallyThreeD with that view as owner. A missing parent or an unknown sheet yields a 3D
    /// comment with no sheet.
    /// </summary>
    private (RevitComment Comment, SheetAsset? Sheet) BuildRevitComment(
        DomainComment rootComment,
        List<DomainComment>? replies,
        CommentSources sources,
        DocumentState documentState)
    {
        if (rootComment.ParentObjectId.HasValue &&
            rootComment.ParentObjectId.Value != Guid.Empty &&
            documentState.SheetSetData.Sheets.TryGet(rootComment.ParentObjectId.Value, out SheetAsset? sheet) &&
            documentState.Document.GetElement(sheet!.ViewId) is View sheetView)
        {
            // Create 2D comment.
            CommentType commentType = sheetView.IsNot3D()
                ? CommentType.TwoD
                : CommentType.PartiallyThreeD;
            // The owner view is the sheet's view. The position stays null, and the paired sheet is
            // the one found in the sheet set.
            var revitComment = new RevitComment(revitDocument, sheetView.Id, commentType, null, rootComment, replies)
            {
                Sources = sources,
            };

            return (revitComment, sheet);
        }
        else
        {
            // Create 3D comment.
            var revitComment = new RevitComment(revitDocument, ElementId.InvalidElementId, CommentType.ThreeD, null, rootComment, replies)
            {
                Sources = sources,
            };

            // 3D comments have InvalidElementId as owner view and no sheet, so the scale step has
            // no sheet to work from.
            return (revitComment, null);
        }
    }

    /// <summary>
    /// Modifies the existing instance in place, so everything holding this RevitComment sees the
    /// new root and sources.
    /// </summary>
    private void ApplyCommentUpdate(RevitComment revitComment, DomainComment rootComment, CommentSources sources)
    {
        // Evaluated before the root is replaced, so it sees the comment's previous root alongside
        // the incoming one.
        bool requiresGraphicsUpdate = revitComment.RequireUpdate(rootComment);

        revitComment.RootComment = rootComment;
        revitComment.Sources = sources;

        if (requiresGraphicsUpdate)
        {
            ScheduleModifyCommentOperation(revitComment, rootComment);
        }
        else
        {
            // With no graphics change, the repository is updated immediately instead of going
            // through the queue.
            this.repository.Modify(revitComment);
        }
    }

    /// <summary>
    /// The sheet is resolved as in BuildRevitComment, except that the sheet's view is not required
    /// to exist. The sheet stays null when the parent is not a known sheet.
    /// </summary>
    private void ScheduleModifyCommentOperation(RevitComment revitComment, DomainComment rootComment)
    {
        DocumentState documentState = DocumentState;
        SheetAsset? sheet = null;
        if (rootComment.ParentObjectId.HasValue &&
            rootComment.ParentObjectId.Value != Guid.Empty &&
            documentState.SheetSetData.Sheets.TryGet(rootComment.ParentObjectId.Value, out SheetAsset? asset))
        {
            sheet = asset;
        }

        Schedule(new ModifyCommentOperation(
            revitComment,
            sheet,
            documentState.Units.ToDocumentScale,
            revitCommentEditorIntegration,
            commentGraphicsManager,
            repository,
            serviceProvider.GetRequiredService<ILogger<ModifyCommentOperation>>()));
    }

    /// <summary>
    /// Builds user-facing text from the failed operation's comment and reply content. The root
    /// comment is expected to be present on each operation that is matched.
    /// </summary>
    private static string? GetErrorMessage(ICommentOperation operation)
    {
        switch (operation)
        {
            case CreateCommentBackendOperation createCommentBackendOperation:
                return string.Format(
                    UIStrings.UserMessage_FailedToSendComment,
                    createCommentBackendOperation.Comment.RootComment!.Content);
            case CreateReplyBackendOperation backendOperation:
                return string.Format(
                    UIStrings.UserMessage_FailedToSendReplyToComment,
                    backendOperation.Reply.Content,
                    backendOperation.Comment.RootComment!.Content);
            case DeleteReplyBackendOperation deleteReplyBackendOperation:
                return string.Format(
                    UIStrings.UserMessage_FailedToDeleteReplyToComment,
                    deleteReplyBackendOperation.Reply.Content,
                    deleteReplyBackendOperation.Comment.RootComment!.Content);
            // Only a fixed message is given here, with no comment content.
            case ModifyCommentBackendOperation:
                return UIStrings.UserMessage_FailedToUpdateCommentPosition;
            // Any other operation type yields null, so no dialog is shown.
            default:
                return null;
        }
    }
}
