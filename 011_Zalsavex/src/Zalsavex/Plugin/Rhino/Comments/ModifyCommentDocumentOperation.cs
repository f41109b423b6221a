using Rhino;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Rhino.Extensions;

namespace Zalsavex.Plugin.Rhino.Comments;

/// <summary>
/// Document operation that updates an existing comment and its Rhino draw object.
/// </summary>
public class ModifyCommentDocumentOperation : RhinoDocumentOperationBase
{
    private readonly ICommentsVisibilitySource visibilitySource;

    /// <summary>Initializes a new instance of the <see cref="ModifyCommentDocumentOperation"/> class.</summary>
    public ModifyCommentDocumentOperation(
        ICommentsRepository repository,
        RhinoComment rootComment,
        ICommentsVisibilitySource visibilitySource)
        : base(repository, rootComment)
    {
        this.visibilitySource = visibilitySource;
    }

    /// <inheritdoc />
    protected override void ExecuteDocumentChange()
    {
        // Recreate or update Rhino object representation if comments should be displayed in Rhino documents.
        if (visibilitySource.ShowCommentsOnViews)
        {
            // A comment created while pins were hidden has no Rhino object yet, so one is made
            // now.
            if (!rootComment.RhinoId.HasValue)
            {
                CreateRhinoCommentObject(visibilitySource);
            }
            else
            {
                ModifyRhinoCommentObject(visibilitySource);
            }
        }

        // The repository is updated even when pins are hidden, so the stored comment always
        // reflects the change.
        repository.Modify(rootComment);
    }
}
