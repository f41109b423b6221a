using Rhino.Geometry;
using Rhino.StandIn;
using Xunit;
using static Zalsavex.Plugin.Rhino.Tests.RhinoPluginServices;

namespace Zalsavex.Plugin.Rhino.Tests;

[Collection(RhinoPluginCollection.Name)]
public class MetadataTests(RhinoPluginServices plugin)
{
    /// <summary>
    /// Rhino's save of a streamed document writes the plug-in's document id into its archive; opened again after
    /// another document, the id reads back and brings the document's project and model back from the server.
    /// Streaming again rebuilds the snapshot from the model, which recognizes the document as its own (another
    /// document id would stop the stream at the conflict dialog).
    /// </summary>
    [Fact]
    public void DocumentIdSavedInTheArchiveReconnectsTheReopenedDocument()
    {
        var doc = NewDocument();
        var box = doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(0, 0, 0, 1000, 1000, 1000))!);
        var project = plugin.CreateProject("Saved");
        var state = plugin.ConnectAndStream(project);
        var (documentId, model) = (state.DocumentId, state.GeometryAsset.Id);
        var file = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.3dm");
        RhinoSession.Save(file);

        RhinoSession.NewDocument();
        Assert.Null(state.DocumentId);
        RhinoSession.Open(file);

        Assert.Equal(documentId, state.DocumentId);
        Assert.True(PumpUntil(() => state.ProjectId == project.ProjectId && state.GeometryAsset.Id == model));
        state.ProjectViewModel.ChangeStreamingCommand.Execute(true);
        Assert.True(PumpUntil(() => state.DocumentSnapshot.Objects.ContainsKey(box)));
        Assert.True(state.StreamEnabled);
        state.StreamEnabled = false;
    }
}
