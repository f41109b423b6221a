using Rhino;
using Rhino.Geometry;
using Xunit;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Rhino.Comments;
using static Zalsavex.Plugin.Rhino.Tests.RhinoPluginServices;

namespace Zalsavex.Plugin.Rhino.Tests;

[Collection(RhinoPluginCollection.Name)]
public class CommentTests(RhinoPluginServices plugin)
{
    /// <summary>
    /// On a streamed document, the add-comment command places a pin at the picked point, selected for the comment
    /// editor; the editor's send (its page is WebView2) creates the comment on the backend. A comment another client
    /// adds to the model comes back through the comment monitor as a pin at its point.
    /// </summary>
    [Fact]
    public void CommentPlacedReachesTheBackendAndTheMonitorSyncsAnother()
    {
        var doc = NewDocument();
        doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(0, 0, 0, 1000, 1000, 1000))!);
        var state = plugin.ConnectAndStream(plugin.CreateProject("Comments"));

        Assert.True(RhinoApp.RunScript("ZalsavexPluginAddComment 100,200,300", echo: false));
        var pin = Assert.IsType<CommentRhinoObject>(Assert.Single(doc.Objects.GetSelectedObjects(false, false)));
        Assert.Equal(new Point3d(100, 200, 300), pin.PointGeometry.Location);
        plugin.Get<RhinoCommentEditorPluginIntegration>().SendComment("Check the corner");
        var transport = plugin.Get<ITransport>();
        Assert.True(PumpUntil(() => Comments().Any(c => c.Content == "Check the corner")));

        var other = new DomainComment { ObjectId = Guid.NewGuid(), Content = "Seen", CreatedBy = "Ben", ParentObjectId = state.GeometryAsset.Id, TargetPoint = new DomainPoint3D(1, 1, 1) };
        Wait(async () => { await transport.CreateComment(other, state.Project, state.GeometryAsset.Id, null, CancellationToken.None); return true; });
        // The model is in millimetres, the server's point in metres.
        Assert.True(PumpUntil(() => doc.Objects.OfType<CommentRhinoObject>().Any(c => c.PointGeometry.Location == new Point3d(1000, 1000, 1000))));
        Assert.Equal(2, doc.Objects.OfType<CommentRhinoObject>().Count());
        state.StreamEnabled = false;

        List<DomainComment> Comments() => Wait(() => transport.GetAssetComments(state.Project, state.GeometryAsset.Id, CancellationToken.None)).ToList();
    }
}
