using Autodesk.Revit.DB;
using Xunit;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Streaming;

namespace Zalsavex.Plugin.Revit.Tests;

[Collection(nameof(RevitAddinHost))]
public class StreamingTests(RevitAddinHost host)
{
    /// <summary>
    /// A document connected to a project of the user's organization (the panel's project choice), then streamed: its
    /// model is published to the backend stand-in, and a wall's edit in the document reaches the backend.
    /// </summary>
    [Fact]
    public async Task ConnectedDocumentStreamsItsModelAndEditsToTheBackend()
    {
        var project = await host.CreateProject("Streamed office");
        var document = host.Open("office.json");
        var state = await host.ConnectAndStream(document, project);
        Assert.Equal(project.ProjectId, state.ProjectId);
        Assert.Equal(2, await PublishedWalls(state));

        host.OnMainThread(() =>
        {
            using var transaction = new Transaction(document, "Delete a wall");
            transaction.Start();
            document.Delete(new ElementId(102));
            transaction.Commit();
        });
        Assert.True(await host.IdleUntil(() => PublishedWalls(state).GetAwaiter().GetResult() == 1));
    }

    /// <summary>The walls are the model's own meshes (the desk places its type's asset).</summary>
    private async Task<int> PublishedWalls(Models.DocumentState state) =>
        (await host.Get<GeometryCollectingService>().ExtractFlatSceneState(state.Project, state.GeometryAsset.Id, CancellationToken.None))
        .FlatSceneState.OfType<DomainMesh>().Count();
}
