/*
 * Places a new comment point in the active document after a series of ordered checks. The user
 * must be signed in, a project must be set, the geometry asset must be published, and the asset
 * must come from this document. Each failed check logs a short reason, shows a warning dialog, and
 * returns Failure. After the comment editor agrees and comments are made visible, the user picks a
 * point. A CommentRhinoObject is added there and becomes the only selected object.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Rhino.Comments;
using Zalsavex.Plugin.UI.Utilities;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Command = Rhino.Commands.Command;

#nullable disable
namespace Zalsavex.Plugin.Rhino.UI;

public class AddCommentCommand : Command
{
    /// <summary>
    /// Static and set on the first run, so it is shared by every later run. LogAndDisplayError
    /// guards with ?. in case it is still null.
    /// </summary>
    static ILogger logger;

    /// <summary>
    /// RhinoNoodleProjectViewModel starts this command through RunScript by this exact name.
    /// </summary>
    public override string EnglishName => "ZalsavexPluginAddComment";
    public override string LocalName => Commands.AddComment;
    protected override Result RunCommand(RhinoDoc rhinoDoc, RunMode mode)
    {
        logger ??= PluginFacade.GetLogger<AddCommentCommand>();

        IUserCredentialsProvider userCredentialsProvider = PluginFacade.GetService<IUserCredentialsProvider>();
        if (!userCredentialsProvider.IsUserLoggedIn)
        {
            LogAndDisplayError(UIStrings.UserMessage_CannotPlaceCommentWithoutLogin, "not signed in");
            return Result.Failure;
        }

        Streaming.RhinoStreamingState streamState = PluginFacade.StreamingState;
        // A ProjectId of zero is treated as no project.
        if (streamState.ProjectId == 0)
        {
            LogAndDisplayError(UIStrings.UserMessage_CannotAddCommentWithoutProject, "no project");
            return Result.Failure;
        }

        if (!streamState.GeometryAsset.IsPublished)
        {
            LogAndDisplayError(UIStrings.UserMessage_CannotPlaceCommentNonPublishedModel, "model not published");
            return Result.Failure;
        }

        if (!streamState.IsAssetCreatedFromThisDocument())
        {
            LogAndDisplayError(UIStrings.UserMessage_CannotAddCommentDifferentDocumentModel, "different document model");
            return Result.Failure;
        }

        RhinoCommentEditorPluginIntegration commentEditor = PluginFacade.GetService<RhinoCommentEditorPluginIntegration>();
        // This refusal returns Nothing without a dialog, unlike the checks above.
        if (!commentEditor.CanPlaceComment())
            return Result.Nothing;

        // Redraw is passed as the callback used once visibility changes.
        PluginFacade.GetService<ICommentsVisibilitySource>().EnsureCommentsVisible(rhinoDoc.Views.Redraw);
        commentEditor.RefreshForNewComment();

        logger.LogInformation("Comment place started.");

        var get = new GetPoint();
        get.SetCommandPrompt(UIStrings.CommandPrompt_SelectCommentPoint);
        get.Get();

        // A cancelled or failed pick returns Rhino's own result unchanged, and nothing is added.
        if (get.CommandResult() != Result.Success)
        {
            logger.LogInformation("Comment place canceled.");
            return get.CommandResult();
        }

        var pointObject = new CommentRhinoObject(new Point(get.Point()), false);

        rhinoDoc.Objects.AddRhinoObject(pointObject);
        // Builds references to whatever is currently selected, so the next call can deselect it
        // all.
        var objRef = rhinoDoc.Objects.GetSelectedObjects(false, false)
            .Select(o => new ObjRef(o));

        rhinoDoc.Objects.Select(objRef, false);
        // Selecting the new object leaves it as the sole selection. Failure here is returned after
        // the object has already been added.
        var selectSuccess = rhinoDoc.Objects.Select(pointObject.Id);
        if (!selectSuccess)
            return Result.Failure;

        return Result.Success;
    }

    static void LogAndDisplayError(string dialogMessage, string reason)
    {
        logger?.LogError("Add comment failed: {Reason}.", reason);
        PluginFacade.GetService<ModalsHelper>().ShowOk(UIStrings.WarningDialogTitle, dialogMessage);
    }
}
