using Autodesk.Revit.DB;
using Xunit;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Streaming;
using Zalsavex.Plugin.UI.Commands;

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
        var transport = host.Get<ITransport>();
        var user = (await transport.GetUser(CancellationToken.None))!;
        var organization = (await transport.GetOrganizations(user.UserId, CancellationToken.None)).First();
        var project = await transport.CreateProject("Streamed office", organization.OrganizationId, null, CancellationToken.None);
        var document = host.Open("office.json");
        var state = host.OnMainThread(() => host.Get<DocumentStateManager>().Active!);
        Assert.Same(document, state.Document);
        var panel = state.NoodleProjectViewModel;

        panel.ChangeProjectCommand.Execute(new ChangeProjectCommandParameter(project));
        Assert.Equal(project.ProjectId, state.ProjectId);
        panel.PublishNewGeometryAssetCommand.Execute(true);
        panel.ChangeStreamingCommand.Execute(true);
        Assert.True(await host.IdleUntil(() => state.GeometryAsset.IsPublished && state.ModelData.StreamSession != null));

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
