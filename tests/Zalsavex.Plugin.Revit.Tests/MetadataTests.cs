using Xunit;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Revit.Metadata;
using Zalsavex.Plugin.Revit.Schemas;

namespace Zalsavex.Plugin.Revit.Tests;

[Collection(nameof(RevitAddinHost))]
public class MetadataTests(RevitAddinHost host)
{
    /// <summary>
    /// The document's metadata as the metadata commands keep it (the commands themselves reach the document state,
    /// which takes WPF's dialogs): written into the document's extensible storage, read back, and removed as
    /// disconnecting removes it.
    /// </summary>
    [Fact]
    public void MetadataIsWrittenReadAndRemoved()
    {
        var document = host.Open("office.json");
        var serializer = host.Get<DocumentStorageSerializer>();
        var written = new DocumentStorageData { DocumentId = Guid.NewGuid() };

        host.OnMainThread(() => serializer.Write(document, written));
        var read = new DocumentStorageData();
        Assert.True(serializer.TryRead(read, document));
        Assert.Equal(written.DocumentId, read.DocumentId);

        Assert.True(host.OnMainThread(() => host.Get<ZalsavexMetadataSchema>().Remove(document)));
        Assert.False(serializer.TryRead(new DocumentStorageData(), document));
    }
}
