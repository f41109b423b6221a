using Rhino.Geometry;
using Rhino.StandIn;
using Xunit;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Rhino.Streaming;

namespace Zalsavex.Plugin.Rhino.Tests;

[Collection(RhinoPluginCollection.Name)]
public class PublishTests(RhinoPluginServices plugin)
{
    /// <summary>
    /// Publishing a document to a project creates its model on the backend stand-in; the
    /// streaming state then holds the published asset and the document's id.
    /// </summary>
    [Fact]
    public async Task DocumentPublishedToAProjectBecomesItsModelOnTheBackend()
    {
        Assert.True(plugin.Get<IUserCredentialsProvider>().IsUserLoggedIn);
        var transport = plugin.Get<ITransport>();
        var project = (await transport.CreateProject("Design", null, null, CancellationToken.None))!;
        // Rhino's UI thread is this one from here on (the await may have moved the test).
        var doc = RhinoSession.Start(new Version(8, 0), null);
        doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(0, 0, 0, 1000, 1000, 1000))!);
        var state = PluginFacade.StreamingState;
        state.ChangeProject(project, requestMetadata: false);
        state.GeometrySelection.Apply(AssetSelectionIntent.NewDraft("Office"));

        plugin.Get<GeometryPublishingService>().Publish();
        var until = DateTime.UtcNow.AddSeconds(60);
        while (!state.GeometryAsset.IsPublished && DateTime.UtcNow < until)
        {
            RhinoSession.Pump(TimeSpan.FromMilliseconds(50));
        }

        Assert.True(state.GeometryAsset.IsPublished);
        Assert.NotNull(state.DocumentId);
        var model = Assert.Single((await transport.GetDynamicAssets(project, CancellationToken.None))!);
        Assert.Equal(state.GeometryAsset.Id, model.ObjectId);
        Assert.Equal("Office", model.Name);
    }
}
