using Autodesk.Revit.DB;
using Xunit;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Streaming;

namespace Zalsavex.Plugin.Revit.Tests;

[Collection(nameof(RevitAddinHost))]
public class PublishTests(RevitAddinHost host)
{
    /// <summary>
    /// A document's 3-D model published to a new asset of a project on the backend stand-in (the publish task run as
    /// the automation API runs it), then read back from the backend: the two walls in their material's colour
    /// (concrete, 160 of 255) and the desk's placement.
    /// </summary>
    [Fact]
    public async Task ModelIsPublishedToTheBackend()
    {
        var project = await host.CreateProject("Published office");
        var document = host.Open("office.json");
        var creation = host.CreatePublishTask(document, (View3D)document.GetElement(new ElementId(30)), project.ProjectId, "Office model");
        creation.StreamTask.FingerprintValidationOptions = null;

        var result = await creation.StreamTask.Start();

        Assert.True(result.IsSuccess, result.Exception?.ToString());
        var published = await host.Get<GeometryCollectingService>().ExtractFlatSceneState(project, creation.CreationContext.DocumentAssetId, CancellationToken.None);
        Assert.Equal(2, published.FlatSceneState.OfType<DomainMesh>().Count(m => Math.Abs(m.BaseColor!.R - 160 / 255.0) < 1e-9));
        Assert.Single(published.FlatSceneState.OfType<DomainAssetInstance>());
    }
}
