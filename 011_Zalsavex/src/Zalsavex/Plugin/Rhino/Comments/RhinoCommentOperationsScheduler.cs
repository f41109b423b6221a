/*
 * Turns comment and reply edits into operation objects and hands each one to the base class's
 * Schedule method. Several of these operations carry an undo or revert operation that restores the
 * earlier state. Document-side methods act only on the shared RhinoCommentsRepository, while the
 * backend-side methods also pass the transport, project, asset and sometimes board identifiers.
 * Methods that type-check for RhinoComment silently return on any other PluginComment, but
 * CreateCommentOnBackend and DeleteCommentOnBackend cast directly. When an operation fails,
 * HandleFailedOperationError shows a modal dialog only for the four backend operation types that
 * GetErrorMessage maps to a message.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.UI.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using ValidationExtensions = Zalsavex.Plugin.Core.ValidationExtensions;

namespace Zalsavex.Plugin.Rhino.Comments
{
    internal class RhinoCommentOperationsScheduler : CommentOperationsSchedulerBase
    {
        private readonly ICommentsVisibilitySource visibilitySource;
        private readonly ILoggerFactory loggerFactory;
        private readonly ModalsHelper modalsHelper;
        private readonly RhinoCommentsRepository repository;

        /// <summary>
        /// Every dependency except loggerFactory and logger is null-checked. transport is validated
        /// after the base constructor has already received it. loggerFactory is stored unchecked
        /// but is dereferenced later whenever a DeleteCommentDocumentOperation is built.
        /// </summary>
        public RhinoCommentOperationsScheduler(RhinoCommentsRepository commentsRepository, ICommentsVisibilitySource visibilitySource, ITransport transport, ILoggerFactory loggerFactory, ModalsHelper modalsHelper, ILogger<RhinoCommentOperationsScheduler> logger) : base(transport, logger)
        {
            ValidationExtensions.ThrowIfNull(transport, nameof(transport));
            this.repository = ValidationExtensions.ThrowIfNull(commentsRepository, nameof(commentsRepository));
            this.visibilitySource = ValidationExtensions.ThrowIfNull(visibilitySource, nameof(visibilitySource));
            this.loggerFactory = loggerFactory;
            this.modalsHelper = ValidationExtensions.ThrowIfNull(modalsHelper, nameof(modalsHelper));
        }

        /// <summary>
        /// The active Rhino document's RuntimeSerialNumber becomes the comment's document id. With
        /// no active document the request is dropped with nothing scheduled or reported. Null is
        /// passed where ModifyComment passes the existing RhinoId.
        /// </summary>
        public override void CreateComment(DomainComment rootComment, List<DomainComment> replies, CommentSources sources)
        {
            var doc = global::Rhino.RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }
            var comment = new RhinoComment(doc.RuntimeSerialNumber, null, rootComment, replies) { Sources = sources };
            Schedule(new CreateCommentDocumentOperation(repository, comment, visibilitySource));
        }

        /// <summary>
        /// The replacement keeps the old DocumentId and RhinoId, so the operation targets the same
        /// document object. Non-Rhino comments are ignored, and no undo is attached.
        /// </summary>
        public override void ModifyComment(PluginComment existingPluginComment, DomainComment rootComment, List<DomainComment> replies, CommentSources sources)
        {
            if (!(existingPluginComment is RhinoComment oldComment))
            {
                return;
            }

            var newComment = new RhinoComment(oldComment.DocumentId, oldComment.RhinoId, rootComment, replies) { Sources = sources };
            Schedule(new ModifyCommentDocumentOperation(repository, newComment, visibilitySource));
        }

        /// <summary>
        /// A fresh logger is created for each delete operation; non-Rhino comments are ignored and
        /// no undo is attached.
        /// </summary>
        public override void DeleteComment(PluginComment existingPluginComment)
        {
            if (!(existingPluginComment is RhinoComment pluginComment))
            {
                return;
            }

            Schedule(new DeleteCommentDocumentOperation(repository, pluginComment, loggerFactory.CreateLogger<DeleteCommentDocumentOperation>()));
        }

        /// <summary>
        /// The undo deletes the same reply again. It is built first because the create operation
        /// takes it as a constructor argument.
        /// </summary>
        public override void CreateReply(PluginComment existingPluginComment, DomainComment reply)
        {
            var undo = new DeleteReplyRepositoryOperation(repository, existingPluginComment, reply);
            var op = new CreateReplyRepositoryOperation(repository, existingPluginComment, reply, undo);
            Schedule(op);
        }

        public override void ModifyReply(PluginComment existingPluginComment, DomainComment reply)
        {
            // The stored reply with the same ObjectId supplies the undo state. For example, if the
            // stored reply reads "A" and the incoming one "B", the undo writes "A" back. When no
            // match exists, the operation runs without undo, and the undo itself has none either.
            var existingReply = existingPluginComment.Replies.FirstOrDefault(r => r.ObjectId == reply.ObjectId);
            var undo = existingReply == null ? null : new ModifyReplyRepositoryOperation(repository, existingPluginComment, existingReply, null);
            var op = new ModifyReplyRepositoryOperation(repository, existingPluginComment, reply, undo);
            Schedule(op);
        }

        /// <summary>
        /// Deleting a reply from the repository schedules no undo.
        /// </summary>
        public override void DeleteReply(PluginComment existingPluginComment, DomainComment reply)
        {
            var op = new DeleteReplyRepositoryOperation(repository, existingPluginComment, reply);
            Schedule(op);
        }

        /// <summary>
        /// The undo removes the comment from the document. The cast requires a RhinoComment and
        /// throws InvalidCastException for any other type.
        /// </summary>
        public override void CreateCommentOnBackend(PluginComment pluginComment, DomainProject project, Guid assetId, Guid? boardId = null)
        {
            var undo = new DeleteCommentDocumentOperation(repository, (RhinoComment)pluginComment, loggerFactory.CreateLogger<DeleteCommentDocumentOperation>());
            var operation = new CreateCommentBackendOperation(repository, pluginComment, transport, project, assetId, boardId, /* undoOperation: */ undo);
            Schedule(operation);
        }

        /// <summary>
        /// prevPluginComment must be non-null because its RootComment is read unconditionally.
        /// </summary>
        public override void ModifyCommentOnBackend(PluginComment pluginComment, PluginComment prevPluginComment, DomainProject project, Guid assetId, Guid? boardId = null)
        {
            if (!(pluginComment is RhinoComment rhinoComment))
            {
                return;
            }

            // An undo exists only when the previous comment has a RootComment and is itself a
            // RhinoComment; it writes that previous state back into the document.
            ModifyCommentDocumentOperation undoOperation = null;
            if (prevPluginComment.RootComment != null)
            {
                if (prevPluginComment is RhinoComment prevRhinoComment)
                {
                    undoOperation = new ModifyCommentDocumentOperation(repository, prevRhinoComment, visibilitySource);
                }
            }

            Schedule(new ModifyCommentBackendOperation(repository, rhinoComment, transport, project, assetId, boardId, undoOperation));
        }

        /// <summary>
        /// The undo recreates the comment in the document. As in CreateCommentOnBackend, the cast
        /// throws for a non-Rhino comment.
        /// </summary>
        public override void DeleteCommentOnBackend(PluginComment pluginComment, DomainProject project, Guid assetId)
        {
            var undo = new CreateCommentDocumentOperation(repository, (RhinoComment)pluginComment, visibilitySource);
            var operation = new DeleteCommentBackendOperation(repository, pluginComment, transport, project, assetId, revertOperation: undo);
            Schedule(operation);
        }

        /// <summary>
        /// The board id is always null here, and the undo deletes the reply from the repository
        /// only.
        /// </summary>
        public override void CreateReplyOnBackend(PluginComment pluginComment, DomainComment reply, DomainProject project, Guid assetId)
        {
            var undo = new DeleteReplyRepositoryOperation(repository, pluginComment, reply);
            var operation = new CreateReplyBackendOperation(repository, pluginComment, reply, transport, project, assetId, /* boardId: */ null, /* undoOperation: */ undo);
            Schedule(operation);
        }

        public override void ModifyReplyOnBackend(PluginComment pluginComment, DomainComment reply, DomainProject project, Guid assetId, Guid? boardId = null)
        {
            // As in ModifyReply, the stored reply with the matching ObjectId becomes the undo
            // state. Here the undo is a backend operation that resends the previous reply with the
            // same project, asset and board. If there is no match, there is no undo.
            var prevReply = pluginComment.Replies.FirstOrDefault(r => r.ObjectId == reply.ObjectId);
            ModifyReplyBackendOperation prevUndo = null;
            if (prevReply != null)
            {
                prevUndo = new ModifyReplyBackendOperation(repository, pluginComment, prevReply, transport, project, assetId, boardId, /* undoOperation: */ null);
            }
            var operation = new ModifyReplyBackendOperation(repository, pluginComment, reply, transport, project, assetId, boardId, /* undoOperation: */ prevUndo);
            Schedule(operation);
        }

        /// <summary>
        /// The undo only re-adds the reply to the repository, not the backend, and has no undo of
        /// its own.
        /// </summary>
        public override void DeleteReplyOnBackend(PluginComment pluginComment, DomainComment reply, DomainProject project, Guid assetId)
        {
            var undo = new CreateReplyRepositoryOperation(repository, pluginComment, reply, /* undoOperation: */ null);
            var operation = new DeleteReplyBackendOperation(repository, pluginComment, reply, transport, project, assetId, revertOperation: undo);
            Schedule(operation);
        }

        /// <summary>
        /// Failures without a message are not shown. For example, a failed
        /// ModifyReplyBackendOperation maps to null, so no dialog opens.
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
        /// The create-comment, create-reply and delete-reply messages format in comment or reply
        /// content, so Comment.RootComment must be non-null for those three.
        /// ModifyCommentBackendOperation uses a fixed message with no arguments.
        /// </summary>
        private static string GetErrorMessage(ICommentOperation operation)
        {
            return operation switch
            {
                CreateCommentBackendOperation createCommentOperation => string.Format(UIStrings.UserMessage_FailedToSendComment, createCommentOperation.Comment.RootComment.Content),
                CreateReplyBackendOperation createReplyOperation => string.Format(UIStrings.UserMessage_FailedToSendReplyToComment, createReplyOperation.Reply.Content, createReplyOperation.Comment.RootComment.Content),
                DeleteReplyBackendOperation deleteReplyOperation => string.Format(UIStrings.UserMessage_FailedToDeleteReplyToComment, deleteReplyOperation.Reply.Content, deleteReplyOperation.Comment.RootComment.Content),
                ModifyCommentBackendOperation => UIStrings.UserMessage_FailedToUpdateCommentPosition,
                _ => null
            };
        }
    }
}
