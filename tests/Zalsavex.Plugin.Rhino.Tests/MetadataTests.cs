using Rhino.FileIO;
using Rhino.StandIn;
using Xunit;
using Zalsavex.Plugin.Rhino.Metadata;

namespace Zalsavex.Plugin.Rhino.Tests;

[Collection(RhinoPluginCollection.Name)]
public class MetadataTests(RhinoPluginServices plugin)
{
    [Fact]
    public void DocumentMetadataWrittenToTheArchiveReadsBack()
    {
        var doc = RhinoSession.Start(new Version(8, 0), null);
        var state = PluginFacade.StreamingState;
        var documentId = Guid.NewGuid();
        state.DocumentId = documentId;
        var repository = plugin.Get<DocumentMetadataRepository>();

        using var stream = new MemoryStream();
        var writer = new BinaryArchiveWriter(stream);
        repository.Write(doc, writer);
        writer.Flush();
        state.SetStorageData(null);
        Assert.Null(state.DocumentId);

        stream.Position = 0;
        repository.Read(doc, new BinaryArchiveReader(stream), new FileReadOptions { OpenMode = true });

        Assert.Equal(documentId, state.DocumentId);
    }
}
