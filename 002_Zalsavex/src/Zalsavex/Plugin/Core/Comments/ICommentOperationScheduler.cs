using Almetia.Core.Model;
using Almetia.Core.Model.Geometry;
using System;
using System.Collections.Generic;
namespace Zalsavex.Plugin.Core.Comments
{
    /// <summary>
    /// Methods without OnBackend change the local comment state as well as the backend; the
    /// OnBackend methods touch only the backend for the given project and asset.
    /// </summary>
    public interface ICommentOperationScheduler
    {
        /// <summary>
        /// Responsible for creating comment on plugin side and on backend
        /// </summary>
        /// <param name="replies"> List of reply which come from comment if comment already has replies </param>
        void CreateComment(AlmetiaComment almetiaComment, List<AlmetiaComment> replies);

        /// <summary>
        /// Responsible for modifying comment on plugin side and on backend
        /// </summary>
        /// <param name="replies"> List of reply which come from comment if comment already has replies </param>
        void ModifyComment(PluginComment existingPluginComment, AlmetiaComment almetiaComment, List<AlmetiaComment> replies);

        /// <summary>
        /// Responsible for deleting comment on plugin side and on backend
        /// </summary>
        void DeleteComment(PluginComment existingPluginComment);

        /// <summary>
        /// Responsible for creating reply on plugin side and on backend
        /// </summary>
        void CreateReply(PluginComment existingPluginComment, AlmetiaComment almetiaReply);

        /// <summary>
        /// Responsible for modifying reply on plugin side and on backend
        /// </summary>
        void ModifyReply(PluginComment existingPluginComment, AlmetiaComment almetiaReply);

        /// <summary>
        /// Responsible for deleting reply on plugin side and on backend
        /// </summary>
        void DeleteReply(PluginComment existingPluginComment, AlmetiaComment almetiaReply);

        /// <summary>
        /// Creates comment only on backend (Used in create comment scenario)
        /// </summary>
        void CreateCommentOnBackend(PluginComment pluginComment, long projectId, Guid assetId);


        /// <summary>
        /// Modify comment on backend (used in modify comment scenario)
        /// </summary>
        void ModifyCommentOnBackend(PluginComment pluginComment, Point newTarget, long projectId, Guid assetId);


        /// <summary>
        /// Deletes comment on backend (used in delete comment scenario)
        /// </summary>
        void DeleteCommentOnBackend(PluginComment pluginComment, long projectId, Guid assetId);


        /// <summary>
        /// Creates reply on backend (used in create reply scenario)
        /// </summary>
        void CreateReplyOnBackend(PluginComment pluginComment, AlmetiaComment almetiaReply, long projectId, Guid assetId);

    }
}
