using Rhino.Geometry;
using Xunit;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Rhino.Metadata;
using static Zalsavex.Plugin.Rhino.Tests.RhinoPluginServices;

namespace Zalsavex.Plugin.Rhino.Tests;

[Collection(RhinoPluginCollection.Name)]
public class MetadataTests(RhinoPluginServices plugin)
{
    /// <summary>
    /// Below the document metadata repository (it takes the streaming state, which needs WPF): the document id a
    /// successful publish remembers with its project in the user settings (Core's sync, which PluginFacade.Initialize
    /// starts) is read back by Core's metadata manager, as the plug-in's open handler asks it, and brings the project
    /// back from the backend.
    /// </summary>
    [Fact]
    public void PublishedDocumentIdReadsBackItsProject()
    {
        var doc = NewDocument();
        doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(0, 0, 0, 1000, 1000, 1000))!);
        var project = plugin.CreateProject("Saved");
        var documentId = Guid.NewGuid();
        plugin.Publish(doc, project, Guid.NewGuid(), documentId, new Snapshot());
        var settings = plugin.Get<IUserSettingsSyncManager>();
        settings.Start();
        settings.AddOrUpdateStreamConfig(documentId, new ProjectStreamConfig(project, Guid.Empty));
        Assert.True(PumpUntil(() => Wait(() => settings.FetchLatestStreamConfigMapAsync(CancellationToken.None))?.ContainsKey(documentId) == true));

        DomainProject? received = null;
        var metadata = plugin.Get<MetadataManager>();
        metadata.OnProjectConfigReceived += (p, id) => { if (id == documentId) received = p; };
        metadata.Request(documentId);

        Assert.True(PumpUntil(() => received is not null));
        Assert.Equal(project.ProjectId, received!.ProjectId);
    }
}
