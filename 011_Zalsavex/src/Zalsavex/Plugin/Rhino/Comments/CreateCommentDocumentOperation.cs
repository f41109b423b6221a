using Rhino;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Rhino.Extensions;
using System;

namespace Zalsavex.Plugin.Rhino.Comments;

/// <summary>
/// Document operation that creates and stores a comment, including optional Rhino draw object creation.
/// </summary>
public class CreateCommentDocumentOperation : RhinoDocumentOperationBase
{
    private readonly ICommentsVisibilitySource visibilitySource;

    /// <summary>Initializes a new instance of the <see cref="CreateCommentDocumentOperation"/> class.</summary>
    public CreateCommentDocumentOperation(
        ICommentsRepository repository,
        RhinoComment rootComment,
        ICommentsVisibilitySource visibilitySource)
        : base(repository, rootComment, GetRevertOperation(repository, rootComment))
    {
        this.visibilitySource = visibilitySource;
    }

    /// <inheritdoc />
    protected override void ExecuteDocumentChange()
    {
        // Comment already exists in repository.
        if (repository.Find(rootComment) is not null)
        {
            return;
        }

        // Create Rhino object representation if comments should be displayed in Rhino documents.
        if (visibilitySource.ShowCommentsOnViews)
        {
            CreateRhinoCommentObject(visibilitySource);
        }

        // Add to repository.
        repository.Add(rootComment);
    }

    private static DeleteCommentDocumentOperation? GetRevertOperation(ICommentsRepository repository, RhinoComment rootComment)
    {
        // The revert is fixed at construction, so it exists only when the comment already carries
        // a non-empty Rhino id at that time.
        if (rootComment.RhinoId is not null && rootComment.RhinoId != Guid.Empty)
        {
            var logger = PluginFacade.GetLogger<DeleteCommentDocumentOperation>();
            return new DeleteCommentDocumentOperation(repository, rootComment, logger);
        }

        return null;
    }
}
