using Rhino.Geometry;
using Rhino.StandIn;
using Xunit;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Rhino.Tests;

[Collection(RhinoPluginCollection.Name)]
public class PublishTests(RhinoPluginServices plugin)
{
    /// <summary>
    /// With the document connected to a project, turning streaming on (the panel's toggle)
    /// publishes it as a new model on the backend stand-in; an object added afterwards is streamed
    /// as the model's next changeset. The test stays on Rhino's UI thread throughout.
    /// </summary>
    [Fact]
    public void DocumentStreamedToAProjectBecomesItsModelAndFollowsItsChanges()
    {
        var doc = RhinoSession.Start(new Version(8, 0), null);
        Assert.True(plugin.Get<IUserCredentialsProvider>().IsUserLoggedIn);
        var transport = plugin.Get<ITransport>();
        var project = Wait(() => transport.CreateProject("Design", null, null, CancellationToken.None))!;
        doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(0, 0, 0, 1000, 1000, 1000))!);
        var state = PluginFacade.StreamingState;
        state.ChangeProject(project, requestMetadata: false);
        state.GeometrySelection.Apply(AssetSelectionIntent.NewDraft("Office"));

        state.StreamEnabled = true;
        var model = PumpUntil(project, m => state.GeometryAsset.IsPublished);
        Assert.Equal(state.GeometryAsset.Id, model.ObjectId);
        Assert.Equal("Office", model.Name);
        Assert.Equal(1, model.ChangesetVersion);
        Assert.NotNull(state.DocumentId);

        doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(2000, 0, 0, 2500, 500, 500))!);
        model = PumpUntil(project, m => m?.ChangesetVersion == 2);

        Assert.Equal(2, model.ChangesetVersion);
        state.StreamEnabled = false;
    }

    private DomainThreeDModelDynamicAsset PumpUntil(DomainProject project, Func<DomainThreeDModelDynamicAsset?, bool> condition)
    {
        DomainThreeDModelDynamicAsset? model = null;
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until && !condition(model);)
        {
            RhinoSession.Pump(TimeSpan.FromMilliseconds(100));
            model = Wait(() => plugin.Get<ITransport>().GetDynamicAssets(project, CancellationToken.None))?.SingleOrDefault();
        }
        return model ?? throw new TimeoutException("The model did not reach the backend.");
    }

    private static T Wait<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();
}
