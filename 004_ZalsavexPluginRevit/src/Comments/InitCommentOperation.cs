/*
 * Sets up a freshly placed comment inside one try block, run through the base class's external
 * event. In order, it draws the comment's marker at the Position already set on the target, stores
 * the comment in the repository and passes it to the editor callback.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Validation;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Zalsavex.Plugin.Revit.Comments;

/// <summary>
/// Operation to initialize a newly created Almetia comment.
/// </summary>
internal class InitCommentOperation : RevitCommentOperationBase
{
    private readonly ILogger logger;
    private readonly Action<RevitComment> openEditor;

    /// <summary>
    /// Initializes a new instance of the <see cref="InitCommentOperation"/> class.
    /// </summary>
    [SuppressMessage("ReSharper", "RedundantArgumentDefaultValue")]
    public InitCommentOperation(RevitComment target,
        ICommentGraphicsManager graphicsManager,
        RevitCommentsRepository repository,
        Action<RevitComment> openEditor,
        ILogger<InitCommentOperation> logger)
            : base(target, graphicsManager, repository, null)
    {
        this.openEditor = openEditor.ThrowIfNull(nameof(openEditor));
        this.logger = logger;
        // These checks run at construction, so a bad target fails when the operation is built
        // rather than inside the external event. Position must be set because, unlike the create
        // and modify operations, no position is resolved here.
        if (target.Position == null)
        {
            throw new InvalidOperationException("Position is not set for the target.");
        }

        if (target.RootComment == null || target.RootCommentId == Guid.Empty)
        {
            throw new InvalidOperationException("Almetia comment is not valid for target.");
        }
    }

    protected override void ExecuteDocumentChange()
    {
        try
        {
            logger.LogDebug("Initializing comment with id {Id}.", Target.RootCommentId);
            // If drawing throws, the Add and the editor call are skipped and only a log entry
            // remains. An exception from the editor callback is logged the same way, after the
            // comment is stored.
            GraphicsManager.CreateCommentGraphics(Target.Position, Target.OwnerViewId, Target.RootComment!.ObjectId);

            Repository.Add(Target);
            openEditor(Target);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error during initialization operation for comment with id {Id}.", Target.RootCommentId);
        }
    }
}
