using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.ExternalEvents;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Streaming;
using Zalsavex.Plugin.Revit.Transactions;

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

    /// <summary>
    /// The publishing view ("Zalsavex 3D View") is made when a publish first needs it; after the user deletes it, the
    /// next publish makes a new one.
    /// </summary>
    [Fact]
    public void DeletedPublishingViewIsMadeAgain()
    {
        var document = host.Open("office.json");
        host.OnMainThread(() =>
        {
            var manager = new PublishViewManager(document, host.Get<RevitTransactionsService>(), NullLogger<PublishViewManager>.Instance);
            Assert.True(manager.GetOrCreatePublishingView());
            var deleted = manager.PublishingView!.Id;
            using (var transaction = new Transaction(document, "Delete view"))
            {
                transaction.Start();
                document.Delete(deleted);
                transaction.Commit();
            }

            Assert.True(manager.GetOrCreatePublishingView());
            Assert.True(manager.PublishingView!.IsValidObject);
            Assert.NotEqual(deleted, manager.PublishingView.Id);
        });
    }

    /// <summary>
    /// A document's external event, shared by the start of a publish (which gives up once Revit stays busy past its
    /// idle timeout) and the publish's collection of family references raised meanwhile: the collection still runs at
    /// Revit's next idle turn.
    /// </summary>
    [Fact]
    public async Task WorkRaisedBeforeAStartTimesOutStillRuns()
    {
        var document = host.Open("office.json");
        var collecting = host.Get<GeometryCollectingService>();
        var documentNode = collecting.ExtractDocumentNode(document, (View3D)document.GetElement(new ElementId(30)),
            host.Get<ElementFilterProvider>().ElementsFilter, CancellationToken.None);
        var externalEvent = new AsyncActionExternalEvent();

        var start = externalEvent.RaiseAsync(() => { }, CancellationToken.None, applyRevitIdleTimeout: true);
        var collection = collecting.CollectFamilySymbolReferences(documentNode, externalEvent, CancellationToken.None);
        Assert.False(await start);

        host.OnMainThread(() => externalEvent.Execute(host.Session.UIApplication));
        Assert.Same(collection, await Task.WhenAny(collection, Task.Delay(TimeSpan.FromSeconds(10))));
    }
}
