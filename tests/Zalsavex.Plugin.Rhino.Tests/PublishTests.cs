using Rhino.Geometry;
using Xunit;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;
using static Zalsavex.Plugin.Rhino.Tests.RhinoPluginServices;

namespace Zalsavex.Plugin.Rhino.Tests;

[Collection(RhinoPluginCollection.Name)]
public class PublishTests(RhinoPluginServices plugin)
{
    /// <summary>
    /// A document connected to a project and streamed (the panel's steps) becomes the project's model on the backend
    /// stand-in, a box as its mesh; a box added afterwards is streamed to it. The test stays on Rhino's UI thread.
    /// </summary>
    [Fact]
    public void StreamedDocumentBecomesTheProjectsModelAndFollowsItsChanges()
    {
        var doc = NewDocument();
        doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(0, 0, 0, 1000, 1000, 1000))!);
        var state = plugin.ConnectAndStream(plugin.CreateProject("Design"));
        Assert.Equal(1, Meshes());
        Assert.NotNull(state.DocumentId);

        doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(2000, 0, 0, 2500, 500, 500))!);
        Assert.True(PumpUntil(() => Meshes() == 2));
        state.StreamEnabled = false;

        int Meshes() => Wait(() => plugin.Get<ITransport>().GetFlatSceneState(state.Project, state.GeometryAsset.Id, false, false, CancellationToken.None))
            .OfType<DomainMesh>().Count();
    }
}
