using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.StandIn;
using Xunit;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Comments;
using Zalsavex.Plugin.Revit.Resources;
using Zalsavex.Plugin.Revit.UI;

namespace Zalsavex.Plugin.Revit.Tests;

[Collection(nameof(RevitAddinHost))]
public class CommentTests(RevitAddinHost host)
{
    /// <summary>
    /// A comment on a streamed model: PlaceCommentCmd (enabled while streaming) takes the user's pick on a wall and
    /// places the comment's marker there; the editor's send (the editor's page is WebView2) creates it on the
    /// backend, and the panel's delete removes it there and from the view.
    /// </summary>
    [Fact]
    public async Task CommentIsPlacedCreatedOnTheBackendAndDeleted()
    {
        var project = await host.CreateProject("Commented office");
        var document = host.Open("office.json");
        var state = await host.ConnectAndStream(document, project);
        Assert.True(host.OnMainThread(() => host.Session.IsCommandAvailable(new CmdAvailabilityComment())));

        RevitSession.PickNext(new ElementId(100), new XYZ(5, 0, 3));
        host.OnMainThread(() => host.Session.RunExternalCommand(new PlaceCommentCmd(), out _));
        var editor = host.Get<RevitCommentEditorPluginIntegration>();
        Assert.True(await host.IdleUntil(() => editor.IsEditing));
        var id = editor.CurrentComment!.RootCommentId!.Value;
        var controls = TemporaryGraphicsManager.GetTemporaryGraphicsManager(document).Controls.Values;
        Assert.Contains(controls, c => c.Data.Position.IsAlmostEqualTo(new XYZ(5, 0, 3)) && c.Data.ImagePath == host.Get<RevitAddinContentLocator>().CommentBitmapPath);

        host.OnMainThread(() => editor.SendComment("Check the opening"));
        var transport = host.Get<ITransport>();
        Assert.True(await host.IdleUntil(() => Comments().Any(c => c.ObjectId == id)));

        state.NoodleProjectViewModel.DeleteCommentCommand.Execute(id);
        Assert.True(await host.IdleUntil(() => !Comments().Any()));
        Assert.DoesNotContain(controls, c => c.Visible && c.Data.Position.IsAlmostEqualTo(new XYZ(5, 0, 3)));

        List<DomainComment> Comments() => transport.GetAssetComments(state.Project, state.GeometryAsset.Id, CancellationToken.None).GetAwaiter().GetResult().ToList();
    }
}
