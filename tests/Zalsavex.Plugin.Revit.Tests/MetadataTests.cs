using Autodesk.Revit.UI;
using Xunit;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Metadata;
using Zalsavex.Plugin.Revit.UI;
using Zalsavex.Plugin.UI.Commands;

namespace Zalsavex.Plugin.Revit.Tests;

[Collection(nameof(RevitAddinHost))]
public class MetadataTests(RevitAddinHost host)
{
    /// <summary>
    /// The ribbon's metadata commands on a connected document: WriteMetadataCmd writes the document state's id into
    /// the document's extensible storage, ReadMetadataCmd reads it, and DisconnectDocCmd removes it and disconnects
    /// the document from its project.
    /// </summary>
    [Fact]
    public async Task MetadataIsWrittenReadAndRemovedByDisconnecting()
    {
        var document = host.Open("office.json");
        var state = host.OnMainThread(() => host.Get<DocumentStateManager>().Active!);
        var project = await host.CreateProject("Metadata office");
        state.NoodleProjectViewModel.ChangeProjectCommand.Execute(new ChangeProjectCommandParameter(project));
        state.DocumentId = Guid.NewGuid();
        var serializer = host.Get<DocumentStorageSerializer>();

        Assert.Equal(Result.Succeeded, Run(new WriteMetadataCmd()));
        var read = new DocumentStorageData();
        Assert.True(serializer.TryRead(read, document));
        Assert.Equal(state.DocumentId, read.DocumentId);
        Assert.Equal(Result.Succeeded, Run(new ReadMetadataCmd()));

        Assert.Equal(Result.Succeeded, Run(new DisconnectDocCmd()));
        Assert.False(serializer.TryRead(new DocumentStorageData(), document));
        Assert.Null(state.DocumentId);
        Assert.True(state.Project.IsDisconnected());
    }

    private Result Run(IExternalCommand command) => host.OnMainThread(() => host.Session.RunExternalCommand(command, out _));
}
