/*
 * Refreshes the icon and visibility of one comment's temporary graphics, then asks the editor
 * integration to close that comment's editor if it is now hidden. Nothing happens when the comment
 * has no root id or no registered graphics.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Revit.TemporaryGraphics;

namespace Zalsavex.Plugin.Revit.Comments;

internal class RefreshCommentIconOperation : RevitCommentOperationBase
{
    private readonly IRevitCommentEditorIntegration revitCommentEditorIntegration;

    public RefreshCommentIconOperation(
        RevitComment target,
        ICommentGraphicsManager graphicsManager,
        RevitCommentsRepository repository,
        IRevitCommentEditorIntegration revitCommentEditorIntegration)
        : base(target, graphicsManager, repository, null)
    {
        // A null editor integration is rejected at construction.
        this.revitCommentEditorIntegration = revitCommentEditorIntegration.ThrowIfNull(nameof(revitCommentEditorIntegration));
    }

    protected override void ExecuteDocumentChange()
    {
        // Nothing to refresh when the comment has no root id yet or its
        // temporary graphics have not been registered.
        if (!Target.RootCommentId.HasValue || !GraphicsManager.HasGraphics(Target.RootCommentId.Value))
        {
            return;
        }

        GraphicsManager.RefreshIconAndVisibility(Target.RootCommentId.Value);
        // Runs only after the refresh, and the guard above ensures the id passed here has a value.
        revitCommentEditorIntegration.ForceCloseEditorIfHidden(Target.RootCommentId);
    }
}
