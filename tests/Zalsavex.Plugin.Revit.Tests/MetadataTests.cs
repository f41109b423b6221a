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
    /// The document's metadata as the metadata commands keep it: written into the document's extensible storage as
    /// WriteMetadataCmd's document state writes it, read back, and by ReadMetadataCmd (which needs no document state),
    /// and removed as disconnecting removes it (the write and disconnect commands reach the document state, which
    /// takes WPF's dialogs).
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
        Assert.Equal(Result.Succeeded, host.OnMainThread(() => host.Session.RunExternalCommand(new ReadMetadataCmd(), out _)));

        Assert.True(host.OnMainThread(() => host.Get<ZalsavexMetadataSchema>().Remove(document)));
        Assert.False(serializer.TryRead(new DocumentStorageData(), document));
    }
}
