using Autodesk.Revit.UI;
using Xunit;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Revit.Metadata;
using Zalsavex.Plugin.Revit.Schemas;
using Zalsavex.Plugin.Revit.UI;

namespace Zalsavex.Plugin.Revit.Tests;

[Collection(nameof(RevitAddinHost))]
public class MetadataTests(RevitAddinHost host)
{
    /// <summary>
    /// The metadata a connected document keeps (what WriteMetadataCmd writes through its document state): the
    /// document id in the document's extensible storage, read back as ReadMetadataCmd reads it, and removed.
    /// </summary>
    [Fact]
    public void MetadataIsWrittenThenReadBackAndRemoved()
    {
        var document = host.Open("office.json");
        var serializer = host.Get<DocumentStorageSerializer>();
        var written = new DocumentStorageData { DocumentId = Guid.NewGuid() };

        serializer.Write(document, written);
        var read = new DocumentStorageData();
        Assert.True(serializer.TryRead(read, document));
        Assert.Equal(written.DocumentId, read.DocumentId);
        Assert.Equal(Result.Succeeded, host.Session.RunExternalCommand(new ReadMetadataCmd(), out _));

        host.Get<ZalsavexMetadataSchema>().Remove(document);
        Assert.False(serializer.TryRead(new DocumentStorageData(), document));
    }
}
