/*
 * Places a new comment point in the active Rhino document. It checks, in this order, that the user
 * is signed in, a project is set, the streamed geometry asset is published and that asset was
 * created from this document. At the first failing check it logs the reason, shows a warning
 * dialog and cancels. It then asks the comment editor integration whether placement is allowed and
 * makes comments visible. Finally it prompts for a point, adds a CommentRhinoObject there and
 * leaves only that object selected.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Rhino.Comments;
using Zalsavex.Plugin.Rhino.Streaming;
using Zalsavex.Plugin.UI.Utilities;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using System.Linq;

namespace Zalsavex.Plugin.Rhino.UI
{
    public class AddCommentCommand : Command
    {
        /// <summary>
        /// Static, so it is shared by all command instances; it is created on the first RunCommand
        /// call.
        /// </summary>
        private static ILogger logger;

        public override string EnglishName => "ZalsavexPluginAddComment";

        public override string LocalName => Commands.AddComment;

        protected override Result RunCommand(RhinoDoc rhinoDoc, RunMode mode)
        {
            logger ??= PluginFacade.GetLogger<AddCommentCommand>();

            if (!PluginFacade.GetService<IUserCredentialsProvider>().IsUserLoggedIn)
            {
                LogAndDisplayError(UIStrings.UserMessage_CannotPlaceCommentWithoutLogin, "not signed in");
                return Result.Cancel;
            }

            var streamingState = PluginFacade.StreamingState;
            // A ProjectId of 0 is treated as no project being open.
            if (streamingState.ProjectId == 0)
            {
                LogAndDisplayError(UIStrings.UserMessage_CannotAddCommentWithoutProject, "no project");
                return Result.Cancel;
            }

            if (!streamingState.GeometryAsset.IsPublished)
            {
                LogAndDisplayError(UIStrings.UserMessage_CannotPlaceCommentNonPublishedModel, "model not published");
                return Result.Cancel;
            }

            if (!streamingState.IsAssetCreatedFromThisDocument())
            {
                LogAndDisplayError(UIStrings.UserMessage_CannotAddCommentDifferentDocumentModel, "different document model");
                return Result.Cancel;
            }

            var rhinoCommentEditorPluginIntegration = PluginFacade.GetService<RhinoCommentEditorPluginIntegration>();
            // A refusal here ends the command with Success and shows no dialog, unlike the checks
            // above.
            if (!rhinoCommentEditorPluginIntegration.CanPlaceComment())
            {
                return Result.Success;
            }

            // The view redraw method is passed as a delegate so the visibility source can call it
            // itself.
            PluginFacade.GetService<ICommentsVisibilitySource>().EnsureCommentsVisible(rhinoDoc.Views.Redraw);
            rhinoCommentEditorPluginIntegration.RefreshForNewComment();
            logger.LogInformation("Comment place started.");
            
            var pt = new GetPoint();
            pt.SetCommandPrompt(UIStrings.CommandPrompt_SelectCommentPoint);
            pt.Get();
            // Escape or any other non-success result from the point prompt becomes the command's
            // own result, and no object is added.
            if (pt.CommandResult() != Result.Success)
            {
                logger.LogInformation("Comment place canceled.");
                return pt.CommandResult();
            }

            var newComment = new CommentRhinoObject(new Point(pt.Point()), false);
            rhinoDoc.Objects.AddRhinoObject(newComment);
            // The false argument deselects every object that is currently selected, so the new
            // comment ends up as the only selection.
            rhinoDoc.Objects.Select(rhinoDoc.Objects.GetSelectedObjects(false, false).Select(o => new ObjRef(o)), false);
            // If selecting the new comment fails, the command returns Cancel, but the comment
            // stays in the document.
            if (!rhinoDoc.Objects.Select(newComment.Id))
            {
                return Result.Cancel;
            }

            return Result.Success;
        }

        private static void LogAndDisplayError(string dialogMessage, string reason)
        {
            logger?.LogError("Add comment failed: {Reason}.", reason);
            PluginFacade.GetService<ModalsHelper>().ShowOk(UIStrings.WarningDialogTitle, dialogMessage);
        }
    }
}
