/*
 * Brings an existing comment's view state in line with its data. ExecuteDocumentChange first
 * re-resolves the Revit position from the root comment's target point. Next, when comments are
 * shown and graphics already exist, it refreshes the icon and visibility and lets the editor
 * integration close a hidden comment's editor. Finally it writes the target back with
 * Repository.Modify. Position and graphics failures are logged and do not stop the repository
 * update.
 */
using Almetia.Core.Model.Geometry;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Validation; 
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Models.Sheets;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Zalsavex.Plugin.Revit.Comments;

/// <summary>
/// Operation to modify an existing Almetia comment.
/// </summary>
internal class ModifyCommentOperation : RevitCommentOperationBase
{
    /// <summary>
    /// Only ResolvePosition in UpdatePosition uses the sheet and scale, and only RefreshGraphics
    /// uses the editor integration.
    /// </summary>
    private readonly SheetAsset sheet;
    private readonly double toDocumentScale;
    private readonly IRevitCommentEditorIntegration revitCommentEditorIntegration;
    private readonly ILogger logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="ModifyCommentOperation"/> class.
    /// </summary>
    [SuppressMessage("ReSharper", "RedundantArgumentDefaultValue")]
    public ModifyCommentOperation(RevitComment target,
        SheetAsset sheet,
        double toDocumentScale,
        IRevitCommentEditorIntegration revitCommentEditorIntegration,
        ICommentGraphicsManager graphicsManager,
        RevitCommentsRepository repository,
        ILogger<ModifyCommentOperation> logger)
            : base(target, graphicsManager, repository, null)
    {
        // The code below relies on this check, since it dereferences RootComment and RootCommentId
        // without checking them again.
        if (target.RootComment == null || target.RootCommentId == Guid.Empty)
        {
            throw new InvalidOperationException("Almetia comment is not valid for target.");
        }
        this.sheet = sheet;
        this.toDocumentScale = toDocumentScale;
        this.revitCommentEditorIntegration = revitCommentEditorIntegration;
        this.logger = logger;
    }

    protected override void ExecuteDocumentChange()
    {
        UpdatePosition();
        // No graphics are created here, so a comment without existing graphics is only stored.
        if (GraphicsManager.ShowComments)
        {
            // Graphics should exist, as the operation is not triggered during out-of-focus events
            if (GraphicsManager.HasGraphics(Target.RootCommentId!.Value))
            {
                RefreshGraphics();
            }
        }
        Repository.Modify(Target);
    }

    private void UpdatePosition()
    {
        // Without a target point, the current Position is kept as is.
        if (Target.RootComment.TargetPoint is not {} targetPoint)
        {
            return;
        }

        try
        {
            // Update the target position (in case of scaling mismatch)
            var position = ResolvePosition(Target, sheet, targetPoint, toDocumentScale, logger);
            if (position != null)
            {
                // Position is assigned only when it was unset or differs, so an unchanged comment
                // keeps its current object and no debug entry is written.
                if (Target.Position == null || !position.IsEqualTo(Target.Position))
                {
                    Target.Position = position;
                    logger.LogDebug("Updating comment {Id} to new position.", Target.RootCommentId);
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error resolving position for comment {Id}.", Target.RootComment?.ObjectId);
        }
    }
    
    private void RefreshGraphics()
    {
        try
        {
            // This runs before the editor close call, so if the refresh throws, the editor is not
            // asked to close.
            GraphicsManager.RefreshIconAndVisibility(Target.RootCommentId!.Value);
            revitCommentEditorIntegration.ForceCloseEditorIfHidden(Target.RootCommentId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error refreshing graphics for comment {Id}.", Target.RootComment?.ObjectId);
        }
    }
}
