/*
 * Does the reverse of ResolvePosition: it takes the Revit point already in Target.Position and
 * stores it on the root comment as a domain target point. 3D comments are converted with the unit
 * settings; sheet comments use the sheet's size, outline and model transform. The work runs
 * through the base class's external event, and any failure throws rather than being logged.
 */
using Almetia.Core.Model.Geometry;
using Autodesk.Revit.DB;
using Document = Autodesk.Revit.DB.Document;
using Line = Autodesk.Revit.DB.Line;
using Plane = Autodesk.Revit.DB.Plane;
using System;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.Styles;
using Zalsavex.Plugin.Core.Validation;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.ExternalEvents;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models.Sheets;
using Zalsavex.Plugin.Revit.TemporaryGraphics;

namespace Zalsavex.Plugin.Revit.Comments;

/// <summary>
/// Operation to set the comment position.
/// </summary>
internal sealed class SetPositionOperation(RevitComment target, SheetAsset sheet, ICommentGraphicsManager graphicsManager, RevitCommentsRepository repository, UnitSettings units)        
    : RevitCommentOperationBase(target, graphicsManager, repository, null)
{
    /// <summary>
    /// Null units fail at construction, not when the operation runs.
    /// </summary>
    private readonly UnitSettings units = units.ThrowIfNull(nameof(units));

    protected override void ExecuteDocumentChange()
    {
        if (Target.RootComment == null)
        {
            throw new InvalidOperationException("Comment root is not initialized.");
        }

        Target.RootComment.TargetPoint = GetDomainPoint();
    }

    /// <summary>
    /// Converts the Target.Position revit point into a domain point.
    /// </summary>
    private DomainPoint3D GetDomainPoint()
    {
        switch (Target.CommentType)
        {
            case CommentType.ThreeD:
                // 3D comments keep model coordinates, scaled by units.ToAlmetiaScale.
                return Target.Position.ToDomainPoint(units.ToAlmetiaScale);
            case CommentType.TwoD:
                // The cast fails if sheet.ViewId is not a View. A view that is not 2D maps through
                // the model-to-projection transform, while a 2D view uses only the sheet size and
                // outline.
                if (!((Autodesk.Revit.DB.View) Target.Document.GetElement(sheet.ViewId)).Is2D())
                {
                    return Target.Position.ToDomainSheetPoint(sheet.Size, sheet.ViewOutline, sheet.ModelToProjectionTransform);
                }
                return Target.Position.ToDomainSheetPoint(sheet.Size, sheet.ViewOutline);
            case CommentType.PartiallyThreeD:
                return Target.Position.ToDomainSheetPoint(sheet.Size, sheet.ViewOutline, sheet.ModelToProjectionTransform);
        }

        // Any other comment type throws, so TargetPoint is left unchanged.
        throw new InvalidOperationException($"Unknown comment type {Target.CommentType} for comment {Target.RootCommentId}.");
    }
}
