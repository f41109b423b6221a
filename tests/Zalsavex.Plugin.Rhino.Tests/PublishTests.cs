using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Rhino.Metadata;
using static Zalsavex.Plugin.Rhino.Tests.RhinoPluginServices;

namespace Zalsavex.Plugin.Rhino.Tests;

[Collection(RhinoPluginCollection.Name)]
public class PublishTests(RhinoPluginServices plugin)
{
    /// <summary>
    /// Below the publishing service (which takes ModalsHelper, WPF): a document published to a new model of a project
    /// on the backend stand-in, its box as a mesh; a box added afterwards is the one change the snapshot finds, and
    /// is streamed to the model.
    /// </summary>
    [Fact]
    public void DocumentPublishedToANewModelAndAnAddedBoxStreamedAfterIt()
    {
        var doc = NewDocument();
        doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(0, 0, 0, 1000, 1000, 1000))!);
        var project = plugin.CreateProject("Design");
        var (modelId, documentId) = (Guid.NewGuid(), Guid.NewGuid());

        var (snapshot, _) = plugin.Publish(doc, project, modelId, documentId, new Snapshot());
        Assert.Equal(1, Meshes());

        var added = doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(2000, 0, 0, 2500, 500, 500))!);
        var (next, sent) = plugin.Publish(doc, project, modelId, documentId, snapshot);
        Assert.Equal(1, sent);
        Assert.True(next.Objects.ContainsKey(added));
        Assert.Equal(2, Meshes());

        int Meshes() => Wait(() => plugin.Get<ITransport>().GetFlatSceneState(project, modelId, false, false, CancellationToken.None))
            .OfType<DomainMesh>().Count();
    }

    /// <summary>A block instance is published as an instance of its block, not tagged as a picture.</summary>
    [Fact]
    public void BlockInstancePublishedWithoutThePictureTag()
    {
        var doc = NewDocument();
        var chair = doc.InstanceDefinitions.Add("Chair", "", Point3d.Origin, [Brep.CreateFromBox(new BoundingBox(0, 0, 0, 500, 500, 900))!], [new ObjectAttributes()]);
        doc.Objects.AddInstanceObject(chair, Transform.Translation(2000, 0, 0));
        var project = plugin.CreateProject("Blocks");
        var modelId = Guid.NewGuid();

        plugin.Publish(doc, project, modelId, Guid.NewGuid(), new Snapshot());

        var instance = Assert.Single(Wait(() => plugin.Get<ITransport>().GetFlatSceneState(project, modelId, false, false, CancellationToken.None))
            .OfType<DomainAssetInstance>());
        Assert.DoesNotContain("Image", instance.SourceProperties?.SourceTags ?? []);
    }
}
