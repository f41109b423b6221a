using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;
using Zalsavex.Plugin.Core.Import.Progress;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;
using Zalsavex.Plugin.Core.Text.Json.Serialization;
using Zalsavex.Plugin.Core.Text.Tiptap;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.Views;

namespace Zalsavex.Plugin.UI.Tests;

[Collection(nameof(UiHostCollection))]
public class PanelMessageTests(UiHostFixture host)
{
    // WebViewHost.ConvertWebMessage reads every web message with these options.
    private static readonly JsonSerializerOptions MessageOptions = new() { Converters = { new ExpandoObjectConverter() } };

    private static dynamic Message(string json) => JsonSerializer.Deserialize<ExpandoObject>(json, MessageOptions)!;

    private static void Send(NoodleProjectView view, string json)
    {
        dynamic message = Message(json);
        view.HandleWebAppEvent((string)message.EventName, message);
    }

    /// <summary>
    /// The panel view of the NoodleView that hosts it. The NoodleView itself needs WinForms and
    /// WebView2, so it is left unconstructed; until the web app reports ready it sends no script.
    /// </summary>
    private NoodleProjectView CreateProjectView() =>
        new((NoodleView)RuntimeHelpers.GetUninitializedObject(typeof(NoodleView)),
            host.Services.GetRequiredService<IOptionsMonitor<CorePluginOptions>>());

    [Fact]
    public void PanelMessagesReachTheCommandsAndCoreCallsTheyName()
    {
        var (noodle, project) = host.CreateViewModels();
        var view = CreateProjectView();
        view.Data = project;
        var geometry = new AssetSelectionCoordinator(() => "Model 1", NullLogger.Instance);
        project.BindAssetSelection(geometry);

        // The commands the Rhino and Revit view-models set: the panel hands them typed parameters.
        ChangeProjectCommandParameter? chosen = null;
        project.ChangeProjectCommand = new RelayCommand<ChangeProjectCommandParameter>(p => chosen = p);
        var streaming = new List<bool>();
        project.ChangeStreamingCommand = new RelayCommand<bool>(streaming.Add);
        project.ChangePublishingCommand = new RelayCommand<bool>(streaming.Add);
        var disconnects = 0;
        project.DisconnectProjectCommand = new RelayCommand(() => disconnects++);
        (Guid, DomainCommentStatus)? resolved = null;
        project.SetCommentStatusCommand = new RelayCommand<(Guid commentId, DomainCommentStatus status)>(p => resolved = p);
        var deleted = Guid.Empty;
        project.DeleteCommentCommand = new RelayCommand<Guid>(id => deleted = id);
        var selectedComments = new List<DomainComment?>();
        project.SelectCommentCommand = new RelayCommand<DomainComment?>(selectedComments.Add);

        // Choose a project: on the Zalsavex 2 backend the panel names it by Guid.
        var projectGuid = Guid.NewGuid();
        Send(view, $$$"""{"EventName":"noodleProjectChangeEvent","Data":{"ProjectId":"{{{projectGuid}}}","ProjectName":"Tower"}}""");
        Assert.Equal(projectGuid, chosen!.Project.ProjectGuid);
        Assert.Equal("Tower", chosen.Project.ProjectName);
        chosen = null;
        Send(view, """{"EventName":"noodleProjectChangeEvent","Data":{"ProjectId":"0","ProjectName":"None"}}""");
        Assert.Null(chosen);

        // Start and stop streaming, publish, disconnect.
        Send(view, """{"EventName":"noodleStreamingChangeEvent","Data":{"Streaming":true}}""");
        Send(view, """{"EventName":"noodlePublishing3dChangeEvent","Data":{"Publishing3d":false}}""");
        Send(view, """{"EventName":"noodleFileDisconnectEvent","Data":{}}""");
        Assert.Equal([true, false], streaming);
        Assert.Equal(1, disconnects);

        // Pick an asset, then name a new one; an asset message without an id starts a draft.
        var assetId = Guid.NewGuid();
        Send(view, $$$"""{"EventName":"noodle3DAssetChangeEvent","Data":{"AssetId":"{{{assetId}}}","AssetName":"Facade"}}""");
        Assert.Equal(assetId, project.GeometryAsset.ObjectId);
        Assert.Equal("Facade", geometry.Snapshot.Name);
        Send(view, """{"EventName":"noodleNew3DAssetNameChangedEvent","Data":{"Name":"Roof"}}""");
        Assert.True(project.IsNewGeometryAssetInProgress);
        Assert.Equal(("Roof", Guid.Empty), (project.GeometryAsset.Name, project.GeometryAsset.ObjectId));
        Send(view, """{"EventName":"noodle3DAssetChangeEvent","Data":{"AssetName":"Roof 2"}}""");
        Assert.Equal(("Roof 2", Guid.Empty), (geometry.Snapshot.Name, geometry.Snapshot.Id));

        // Comments: resolve and delete carry the comment id; a bad id is dropped; a click without
        // the comment selects none.
        var commentId = Guid.NewGuid();
        Send(view, $$$"""{"EventName":"noodleCommentResolveEvent","Data":{"CommentId":"{{{commentId}}}","Status":1}}""");
        Assert.Equal((commentId, (DomainCommentStatus)1), resolved);
        resolved = null;
        Send(view, """{"EventName":"noodleCommentResolveEvent","Data":{"CommentId":"x","Status":1}}""");
        Assert.Null(resolved);
        Send(view, $$$"""{"EventName":"noodleCommentDeleteEvent","Data":{"CommentId":"{{{commentId}}}"}}""");
        Assert.Equal(commentId, deleted);
        Send(view, """{"EventName":"noodleCommentClickedEvent","Data":{}}""");
        Assert.Equal([null], selectedComments);

        // Import: the project, the model, then start and stop; the plug-in's dispatcher gets the
        // import and its progress reaches the panel.
        var importGuid = Guid.NewGuid();
        var modelId = Guid.NewGuid();
        Send(view, $$$"""{"EventName":"noodleImportProjectChangeEvent","Data":{"ProjectId":"{{{importGuid}}}","ProjectName":"Site"}}""");
        Send(view, $$$"""{"EventName":"noodleImport3DAssetChangeEvent","Data":{"AssetId":"{{{modelId}}}","AssetName":"Terrain"}}""");
        Send(view, """{"EventName":"noodleImportingChangeEvent","Data":{"Importing":true}}""");
        var import = Assert.Single(((TestSyncRequestsDispatcher)host.Services.GetRequiredService<ISyncRequestsDispatcher>()).Started, s => s.ModelId == modelId);
        Assert.Equal((importGuid, "Terrain"), (import.Project.ProjectGuid!.Value, import.AssetName));
        Assert.True(project.Importing);
        import.Report(new LoadingModel(40, 25, 200));
        Assert.Equal(12.5, project.ImportProgressValue);
        Send(view, """{"EventName":"noodleImportingChangeEvent","Data":{"Importing":false}}""");
        Assert.True(import.CancellationToken.IsCancellationRequested);

        // A tab change moves the panel.
        Send(view, """{"EventName":"noodleTabChangeEvent","Data":{"Tab":"comments"}}""");
        Assert.Equal("comments", project.ActivePanel);

        // The shell's organization change reaches the active project, which follows it.
        var first = new DomainOrganization { OrganizationId = Guid.NewGuid(), Name = "First" };
        var second = new DomainOrganization { OrganizationId = Guid.NewGuid(), Name = "Second" };
        noodle.Organizations = [first, second];
        noodle.ActiveProjectViewModel = project;
        noodle.TryExecuteCommandIfCan(nameof(noodle.OrganizationChangeCommand), second.OrganizationId);
        Assert.Equal(second.OrganizationId, project.OrganizationId);
    }

    [Fact]
    public void WebMessagesParseIntoDynamicObjects()
    {
        dynamic message = Message("""{"EventName":"e","Data":{"Count":3,"Big":5000000000,"Height":150.5,"On":true,"Ids":["a",null],"Inner":{"Name":"n"}}}""");
        Assert.IsType<int>(message.Data.Count);
        Assert.IsType<long>(message.Data.Big);
        Assert.IsType<double>(message.Data.Height);
        Assert.True((bool)message.Data.On);
        Assert.Equal(new object?[] { "a", null }, (List<object?>)message.Data.Ids);
        Assert.Equal("n", (string)message.Data.Inner.Name);

        // A field the message lacks is no null: reading it throws, so views either test for it
        // (asset and model messages) or catch (comment clicks).
        Assert.Throws<RuntimeBinderException>(() => (object)message.Data.Missing);
        Assert.Throws<JsonException>(() => Message("[1]"));
    }

    [Fact]
    public void CommentTextCountsOnlyWhenItHoldsTextOrAMention()
    {
        Assert.True(TiptapNode.IsNullOrWhiteSpace(TiptapDocumentSerializer.FromJson("""{"type":"doc","content":[{"type":"paragraph","content":[{"type":"text","text":"  "}]},{"type":"paragraph"}]}""", null)));
        Assert.False(TiptapNode.IsNullOrWhiteSpace(TiptapDocumentSerializer.FromJson("""{"type":"doc","content":[{"type":"paragraph","content":[{"type":"text","text":"Hi"}]}]}""", null)));
        Assert.False(TiptapNode.IsNullOrWhiteSpace(TiptapDocumentSerializer.FromJson("""{"type":"doc","content":[{"type":"paragraph","content":[{"type":"mention","attrs":{"id":"u1"}}]}]}""", null)));
        Assert.True(TiptapNode.IsNullOrWhiteSpace(TiptapDocumentSerializer.FromJson("null", null)));
        Assert.Throws<JsonException>(() => TiptapDocumentSerializer.FromJson("{", null));
    }
}
