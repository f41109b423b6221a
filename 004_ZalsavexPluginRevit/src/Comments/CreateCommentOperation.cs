/*
 * Stores a new or re-sent comment in the repository and draws it in the view if it has no graphics
 * yet. ExecuteDocumentChange runs through the base class's external event. It looks the target up
 * in the repository and modifies or adds it. It then calls AddCommentGraphics, which turns the
 * root comment's target point into a Revit position with the shared ResolvePosition.
 * Target.Position is set on both paths before any drawing.
 */
using Almetia.Core.Model.Geometry;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Models.Sheets;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Zalsavex.Plugin.Revit.Comments;

/// <summary>
/// Operation to create a new Almetia comment.
/// </summary>
internal class CreateCommentOperation : RevitCommentOperationBase
{
    /// <summary>
    /// Only ResolvePosition uses the sheet and the scale. 3D comments use the scale; 2D and
    /// partially 3D comments use the sheet's view, size, outline and transform.
    /// </summary>
    private readonly SheetAsset sheet;
    private readonly double toDocumentScale;
    private readonly ILogger logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="CreateCommentOperation"/> class.
    /// </summary>
    [SuppressMessage("ReSharper", "RedundantArgumentDefaultValue")]
    public CreateCommentOperation(RevitComment target,
        SheetAsset sheet,
        double toDocumentScale,
        ICommentGraphicsManager graphicsManager,
        RevitCommentsRepository repository,
        ILogger<CreateCommentOperation> logger)
            : base(target, graphicsManager, repository, null)
    {
        // Rejects a target with no root comment or with an empty root id, because graphics are
        // keyed by that root's object id.
        if (target.RootComment == null || target.RootCommentId == Guid.Empty)
        {
            throw new InvalidOperationException("Almetia comment is not valid for target.");
        }
        this.sheet = sheet;
        this.toDocumentScale = toDocumentScale;
        this.logger = logger;
    }

    protected override void ExecuteDocumentChange()
    {
        var comment = Repository.Find(Target)?.ToRevitComment();
        // exists requires both a stored record and drawn graphics, so a stored comment whose
        // graphics are missing still reaches AddCommentGraphics below.
        var exists = comment is { RootCommentId: not null } && GraphicsManager.HasGraphics(comment.RootCommentId.Value);
        
        if (exists)
        {
            // Position is required for editor to open in correct position.
            Target.Position = comment!.Position;
        }

        if (comment != null)
        {
            Repository.Modify(Target);
        }
        else
        { 
            Repository.Add(Target);
        }

        if (!exists && Target.RootComment?.TargetPoint is { } targetPoint)
        {
            AddCommentGraphics(targetPoint);
        }
    }

    /// <summary>
    /// Adds a new graphical representation of a created comment.
    /// </summary>
    /// <param name="targetPoint">The target point of the comment.</param>
    private void AddCommentGraphics(DomainPoint3D targetPoint)
    {
        try
        {
            var position = ResolvePosition(Target, sheet, targetPoint, toDocumentScale, logger);
            // A null position, from an unknown type or a partially 3D sheet without a model
            // transform, leaves Target.Position unchanged and draws nothing.
            if (position == null)
            {
                return;
            }

            // Set the position before showing graphics (needed for zoom in function)
            Target.Position = position;
            
            // Hidden comments keep their resolved position but get no graphics.
            if (!GraphicsManager.ShowComments)
            {
                return;
            }

            logger.LogDebug("Creating comment graphics for comment with id {Id}.", Target.RootComment?.ObjectId);
            GraphicsManager.CreateCommentGraphics(position!, Target.OwnerViewId, Target.RootComment!.ObjectId);
        }
        catch (Exception ex)
        {
            // Graphics errors are logged and swallowed, and the repository has already been
            // updated, so the comment stays stored without a marker.
            logger.LogError(ex, "Error during comment graphics creation for comment {Id}.", Target.RootComment?.ObjectId);
        }
    }
}
