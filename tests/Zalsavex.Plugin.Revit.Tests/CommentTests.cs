using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Xunit;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Comments;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Extensions;

namespace Zalsavex.Plugin.Revit.Tests;

[Collection(nameof(RevitAddinHost))]
public class CommentTests(RevitAddinHost host)
{
    /// <summary>
    /// A comment on a published model as far as it runs here (placing it takes the comment editor, whose
    /// integration hooks the mouse through user32, and the document state, which takes WPF's dialogs): a 3-D
    /// comment on a wall with the view's camera and its point in metres, as CommentsManager and SetPositionOperation
    /// fill it, is created on the backend by Core's comment operation and deleted by the next.
    /// </summary>
    [Fact]
    public async Task CommentIsCreatedOnTheBackendAndDeleted()
    {
        var project = await host.CreateProject("Commented office");
        var document = host.Open("office.json");
        var view = (View3D)document.GetElement(new ElementId(30));
        var publish = host.CreatePublishTask(document, view, project.ProjectId, "Office model");
        publish.StreamTask.FingerprintValidationOptions = null;
        Assert.True((await publish.StreamTask.Start()).IsSuccess);
        var assetId = publish.CreationContext.DocumentAssetId;

        var units = new UnitSettings(DomainUnit.Foot, DomainUnit.Meter);
        var comment = new RevitComment(document, ElementId.InvalidElementId, CommentType.ThreeD, new XYZ(5, 0, 3),
            new DomainComment { ObjectId = Guid.NewGuid(), ParentObjectId = assetId, Content = "Check the opening" });
        host.OnMainThread(() => view.Capture3DCommentCameraInformation(comment.Position!, comment.RootComment!, units, host.Get<ILogger<CommentTests>>()));
        comment.RootComment!.TargetPoint = comment.Position!.ToDomainPoint(units.ToAlmetiaScale);
        var repository = new RevitCommentsRepository();
        var transport = host.Get<ITransport>();

        await Run(new CreateCommentBackendOperation(repository, comment, transport, project, assetId, null, null));
        var created = Assert.Single(await transport.GetAssetComments(project, assetId, CancellationToken.None));
        Assert.Equal(comment.RootCommentId, created.ObjectId);
        Assert.Equal("Check the opening", created.Content);
        Assert.Equal(1.524, created.TargetPoint!.Value.X, 6);
        Assert.NotNull(created.CameraTransformationMatrix);

        await Run(new DeleteCommentBackendOperation(repository, comment, transport, project, assetId, null));
        Assert.Empty(await transport.GetAssetComments(project, assetId, CancellationToken.None));
    }

    /// <summary>As the comment scheduler runs an operation: begun, then executed.</summary>
    private static Task Run(ICommentOperation operation)
    {
        operation.Begin();
        return operation.Execute(CancellationToken.None);
    }
}
