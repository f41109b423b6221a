/*
 * Turns comment and reply requests into operation objects for Rhino comments and hands each one to
 * the base class through Schedule. Local changes are document or repository operations. Backend
 * requests also get an inverse operation built up front and passed in as the failOperation: a
 * create is paired with a delete, a delete with a re-create, and a modify with the previous
 * version. The shared repository is passed to every operation. When the base class reports a
 * failed operation, HandleFailedOperationError shows a dialog for the backend operation types that
 * GetErrorMessage covers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.UI.Utilities;
using Rhino;

namespace Zalsavex.Plugin.Rhino.Comments;

internal class RhinoCommentOperationsScheduler : CommentOperationsSchedulerBase
{
    private readonly ICommentsVisibilitySource visibilitySource;
    private readonly ILoggerFactory loggerFactory;
    /// <summary>
    /// Shows the OK-only error dialog in HandleFailedOperationError.
    /// </summary>
    private readonly ModalsHelper modalsHelper;
    private readonly RhinoCommentsRepository repository;

    public RhinoCommentOperationsScheduler(
        RhinoCommentsRepository commentsRepository,
        ICommentsVisibilitySource visibilitySource,
        ITransport transport,
        ILoggerFactory loggerFactory,
        ModalsHelper modalsHelper,
        ILogger<RhinoCommentOperationsScheduler> logger)
        : base(transport, logger)
    {
        transport.ThrowIfNull();
        repository = commentsRepository.ThrowIfNull();
        this.visibilitySource = visibilitySource.ThrowIfNull();
        // Used only to create loggers for DeleteCommentDocumentOperation instances.
        this.loggerFactory = loggerFactory;
        this.modalsHelper = modalsHelper.ThrowIfNull();
    }

    /// <summary>
    /// Binds the new comment to the active document by its RuntimeSerialNumber. If no document is
    /// active, nothing is scheduled and no error is raised. The null second argument is the RhinoId
    /// slot, because a new comment has no Rhino id yet.
    /// </summary>
    public override void CreateComment(DomainComment rootComment, List<DomainComment> replies, CommentSources sources)
    {
        var document = RhinoDoc.ActiveDoc;
        if (document == null)
        {
            return;
        }

        var rhinoComment = new RhinoComment(
            document.RuntimeSerialNumber,
            null,
            rootComment,
            replies)
        {
            Sources = sources
        };

        Schedule(new CreateCommentDocumentOperation(repository, rhinoComment, visibilitySource));
    }

    /// <summary>
    /// Comments that are not RhinoComment are silently ignored. A new RhinoComment is built rather
    /// than the existing one being changed. It reuses DocumentId and RhinoId, so the operation can
    /// target the same stored comment.
    /// </summary>
    public override void ModifyComment(PluginComment existingPluginComment, DomainComment rootComment, List<DomainComment> replies, CommentSources sources)
    {
        if (existingPluginComment is not RhinoComment existingComment)
        {
            return;
        }

        var rhinoComment = new RhinoComment(
            existingComment.DocumentId,
            existingComment.RhinoId,
            rootComment,
            replies)
        {
            Sources = sources
        };

        Schedule(new ModifyCommentDocumentOperation(repository, rhinoComment, visibilitySource));
    }

    public override void DeleteComment(PluginComment existingPluginComment)
    {
        if (existingPluginComment is not RhinoComment rhinoComment)
        {
            return;
        }

        Schedule(new DeleteCommentDocumentOperation(repository, rhinoComment, loggerFactory.CreateLogger<DeleteCommentDocumentOperation>()));
    }

    /// <summary>
    /// If creating the reply fails, the paired operation deletes that same reply again.
    /// </summary>
    public override void CreateReply(PluginComment existingPluginComment, DomainComment reply)
    {
        var failOperation = new DeleteReplyRepositoryOperation(repository, existingPluginComment, reply);
        Schedule(new CreateReplyRepositoryOperation(repository, existingPluginComment, reply, failOperation));
    }

    /// <summary>
    /// Finds the current copy of the reply by ObjectId before the change is applied, so the fail
    /// operation can write it back. If no reply matches, the modify is scheduled with no fail
    /// operation. The restoring operation gets null as its own fail operation, so failures never
    /// chain.
    /// </summary>
    public override void ModifyReply(PluginComment existingPluginComment, DomainComment reply)
    {
        var previousReply = existingPluginComment.Replies.FirstOrDefault(r => r.ObjectId == reply.ObjectId);
        var failOperation = previousReply is not null
            ? new ModifyReplyRepositoryOperation(repository, existingPluginComment, previousReply, null)
            : null;

        Schedule(new ModifyReplyRepositoryOperation(repository, existingPluginComment, reply, failOperation));
    }

    /// <summary>
    /// Scheduled without a fail operation, so a failed delete is not undone.
    /// </summary>
    public override void DeleteReply(PluginComment existingPluginComment, DomainComment reply)
    {
        Schedule(new DeleteReplyRepositoryOperation(repository, existingPluginComment, reply));
    }

    /// <summary>
    /// The direct cast throws InvalidCastException for a comment that is not a RhinoComment,
    /// whereas ModifyCommentOnBackend just returns. On failure, the paired operation removes the
    /// comment from the document.
    /// </summary>
    public override void CreateCommentOnBackend(PluginComment pluginComment, DomainProject project, Guid assetId, Guid? boardId = null)
    {
        var failOperation = new DeleteCommentDocumentOperation(repository, (RhinoComment)pluginComment, loggerFactory.CreateLogger<DeleteCommentDocumentOperation>());
        var operation = new CreateCommentBackendOperation(repository, pluginComment, this.transport, project, assetId, boardId, failOperation);
        Schedule(operation);
    }

    public override void ModifyCommentOnBackend(PluginComment pluginComment, PluginComment prevPluginComment, DomainProject project, Guid assetId, Guid? boardId = null)
    {
        if (pluginComment is not RhinoComment rhinoComment)
        {
            return;
        }

        // Stays null unless the previous comment has a RootComment and is a RhinoComment. In that
        // case a failed backend update rewrites the previous comment into the document.
        ModifyCommentDocumentOperation? failOperation = null;
        if (prevPluginComment.RootComment != null)
        {
            if (prevPluginComment is RhinoComment rhinoPrevComment)
            {
                failOperation = new ModifyCommentDocumentOperation(repository, rhinoPrevComment, visibilitySource);
            }
        }

        var backendOperation = new ModifyCommentBackendOperation(repository, rhinoComment, transport, project, assetId, boardId, failOperation);
        Schedule(backendOperation);
    }

    /// <summary>
    /// On failure, the paired operation re-creates the comment locally. The cast throws if the
    /// comment is not a RhinoComment.
    /// </summary>
    public override void DeleteCommentOnBackend(PluginComment pluginComment, DomainProject project, Guid assetId)
    {
        var failOperation = new CreateCommentDocumentOperation(repository, (RhinoComment)pluginComment, visibilitySource);
        var backendOperation = new DeleteCommentBackendOperation(repository, pluginComment, transport, project, assetId, failOperation);
        Schedule(backendOperation);
    }

    public override void CreateReplyOnBackend(PluginComment pluginComment, DomainComment reply, DomainProject project, Guid assetId)
    {
        var failOperation = new DeleteReplyRepositoryOperation(repository, pluginComment, reply);
        // The null argument fills the slot that the other backend operations use for boardId.
        var backendOperation = new CreateReplyBackendOperation(repository, pluginComment, reply, transport, project, assetId, null, failOperation);
        Schedule(backendOperation);
    }

    /// <summary>
    /// The fallback is another backend modify that re-sends the previous reply text, not a local
    /// repository restore. The lookup runs when this method is called, so it captures the reply as
    /// stored at that moment.
    /// </summary>
    public override void ModifyReplyOnBackend(PluginComment pluginComment, DomainComment reply, DomainProject project, Guid assetId, Guid? boardId = null)
    {
        var previousReply = pluginComment.Replies.FirstOrDefault(r => r.ObjectId == reply.ObjectId);
        ModifyReplyBackendOperation? failOperation = null;

        if (previousReply != null)
        {
            failOperation = new ModifyReplyBackendOperation(repository, pluginComment, previousReply, transport, project, assetId, boardId, null);
        }

        var backendOperation = new ModifyReplyBackendOperation(repository, pluginComment, reply, transport, project, assetId, boardId, failOperation);
        Schedule(backendOperation);
    }

    public override void DeleteReplyOnBackend(PluginComment pluginComment, DomainComment reply, DomainProject project, Guid assetId)
    {
        // If the backend delete fails, the reply is added back to the repository.
        var failOperation = new CreateReplyRepositoryOperation(repository, pluginComment, reply, null);
        var backendOperation = new DeleteReplyBackendOperation(repository, pluginComment, reply, transport, project, assetId, failOperation);
        Schedule(backendOperation);
    }

    /// <summary>
    /// Operation types that GetErrorMessage does not map produce a null message, so they fail
    /// without a dialog.
    /// </summary>
    protected override void HandleFailedOperationError(ICommentOperation operation)
    {
        var message = GetErrorMessage(operation);
        if (!string.IsNullOrWhiteSpace(message))
        {
            modalsHelper.ShowOk(UIStrings.ErrorDialogTitle, message);
        }
    }

    /// <summary>
    /// Backend operations are matched by type in the order listed. The reply messages receive the
    /// reply content first and the root comment content second. For example, a failed
    /// CreateReplyBackendOperation fills {0} with the reply text and {1} with the parent comment
    /// text. A ModifyCommentBackendOperation reports a position-update failure.
    /// </summary>
    private static string GetErrorMessage(ICommentOperation operation)
        => operation switch
        {
            CreateCommentBackendOperation create => string.Format(UIStrings.UserMessage_FailedToSendComment, create.Comment.RootComment.Content),
            CreateReplyBackendOperation createReply => string.Format(UIStrings.UserMessage_FailedToSendReplyToComment, createReply.Reply.Content, createReply.Comment.RootComment.Content),
            DeleteReplyBackendOperation deleteReply => string.Format(UIStrings.UserMessage_FailedToDeleteReplyToComment, deleteReply.Reply.Content, deleteReply.Comment.RootComment.Content),
            ModifyCommentBackendOperation => UIStrings.UserMessage_FailedToUpdateCommentPosition,
            _ => null
        };
}
