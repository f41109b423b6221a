/*
 * Does the reverse of ResolvePosition: the comment's current Revit Position is written back as the
 * root comment's target point. ThreeD points are scaled by the unit settings. TwoD points become
 * sheet coordinates, using the model-to-projection transform unless the view is 2D.
 * PartiallyThreeD points always use the transform. Graphics and the repository are not touched.
 */
namespace Zalsavex.Plugin.Revit.Comments
{
    using System;
    using Autodesk.Revit.DB;
    using Conversions;
    using global::Zalsavex.Plugin.Revit.Conversions.Extensions;
    using global::Zalsavex.Plugin.Revit.Extensions;
    using Zalsavex.Plugin.Core;
    using Zalsavex.Plugin.Core.Models.Domain;
    using Zalsavex.Plugin.Revit.Models.Sheets;
    using Zalsavex.Plugin.Revit.TemporaryGraphics;
    using CoreComment = Zalsavex.Plugin.Core.Models.Domain.DomainComment;

    /// <summary>
    /// Represents an operation to set the position of a comment based on the provided position point.
    /// </summary>
    internal sealed class SetPositionOperation : RevitCommentOperationBase
    {
        private readonly SheetAsset sheet;

        private readonly Core.UnitSettings units;

        public SetPositionOperation(RevitComment target, SheetAsset sheet, ICommentGraphicsManager graphicsManager, RevitCommentsRepository repository, Core.UnitSettings units)
            : base(target, graphicsManager, repository, null)
        {
            this.sheet = sheet;
            // Units are required; the sheet is not checked, and ThreeD comments never read it.
            this.units = units.ThrowIfNull();
        }

        protected override void ExecuteDocumentChange()
        {
            // The root comment is checked only when the operation runs, inside the external event.
            if (this.Target.RootComment == null)
            {
                throw new InvalidOperationException("Comment root is not initialized.");
            }

            this.Target.RootComment.TargetPoint = this.GetDomainPoint();
        }

        private DomainPoint3D GetDomainPoint()
        {
            switch (this.Target.CommentType)
            {
                case CommentType.ThreeD:
                    return this.Target.Position.ToDomainPoint(this.units.ToAlmetiaScale);
                case CommentType.TwoD:

                    var viewElement = (View)this.Target.Document.GetElement(this.sheet.ViewId);
                    // A 2D view is mapped only through size and outline; any other view also
                    // applies the projection transform.
                    if (!viewElement.Is2D())
                    {
                        // With transform
                        return this.Target.Position.ToDomainSheetPoint(this.sheet.Size, this.sheet.ViewOutline, this.sheet.ModelToProjectionTransform);
                    }
                    else
                    {
                        // Without transform
                        return this.Target.Position.ToDomainSheetPoint(this.sheet.Size, this.sheet.ViewOutline);
                    }
                case CommentType.PartiallyThreeD: // For 3D views
                    return this.Target.Position.ToDomainSheetPoint(this.sheet.Size, this.sheet.ViewOutline, this.sheet.ModelToProjectionTransform);
                // An unknown type throws here, while ResolvePosition logs and returns null.
                default: throw new InvalidOperationException($"Unknown comment type {this.Target.CommentType} for comment {this.Target.RootCommentId}.");
            }
        }
    }
}
