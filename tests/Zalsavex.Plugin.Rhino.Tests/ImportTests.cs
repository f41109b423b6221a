using Microsoft.Extensions.Options;
using Rhino;
using Rhino.Geometry;
using Rhino.StandIn;
using Xunit;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Rhino.Extensions;
using Zalsavex.Plugin.Rhino.Extracting;
using Zalsavex.Plugin.Rhino.Import;
using Zalsavex.Plugin.Rhino.Metadata;
using Zalsavex.Plugin.UI.States;

namespace Zalsavex.Plugin.Rhino.Tests;

[Collection(RhinoPluginCollection.Name)]
public class ImportTests(RhinoPluginServices plugin)
{
    /// <summary>
    /// The server's entities of a published document (the document asset and a mesh, as backend-2 publishing writes
    /// them) handed to the import bridge: it reads them and makes the new document in metres, then stops where it
    /// attaches the import to the panel through PluginFacade.StreamingState, which only PluginFacade sets (WPF).
    /// </summary>
    [Fact]
    public void ServerEntitiesImportIntoANewDocumentUpToThePanel()
    {
        var source = RhinoSession.Start(new Version(8, 0), null);
        var mesh = new Mesh();
        mesh.Vertices.AddVertices([new Point3d(0, 0, 0), new Point3d(2000, 0, 0), new Point3d(0, 1000, 0)]);
        mesh.Faces.AddFace(0, 1, 2);
        source.Objects.AddMesh(mesh);
        var options = plugin.Get<IOptionsMonitor<CorePluginOptions>>().CurrentValue;
        var modelId = Guid.NewGuid();
        var (_, pending) = plugin.Get<RhinoDocConverter>().ToConversions(
            source, new Snapshot(), modelId, Guid.NewGuid(), true, false, "Office",
            source.CreateDocumentConversionOptions(options, modelId, "Office"), CancellationToken.None);
        var converter = plugin.Get<DesignAppConverter>();
        // Each pending conversion yields domain objects; all of them go into one list.
        var objects = pending.SelectMany(p => converter.ToAlmetia(p, CancellationToken.None).Objects).ToList();
        // Every object's entities are made with the same full set of DomainThreeDModelDynamicAsset
        // objects drawn from that list.
        var entities = objects.SelectMany(o => DomainToGrpcChangesetConverter.ToEntities(
            o, modelId, objects.OfType<DomainThreeDModelDynamicAsset>(), false)).ToList();

        var context = new RhinoImportContext(new ImportState(new DomainProject(), modelId, "Office", new CancellationTokenSource()));
        // Each request is keyed by the model id and the GUID parsed from its entity's EntityId,
        // and its kind is parsed from the entity's components.
        var requests = entities.Select(e => new EntityImportRequest(
            new EntityKey(new ModelKey(modelId, 1), ComponentsParser.ParseGuid(e.EntityId)),
            e,
            ImportComponents.Parse(e).Kind,
            context)).ToList();
        var import = plugin.Get<RhinoImportBridge>().ImportEntities(requests, CancellationToken.None);
        // The session is pumped in 20 ms turns until the import's task completes, so this thread
        // keeps serving the session while the import runs.
        while (!import.IsCompleted)
        {
            RhinoSession.Pump(TimeSpan.FromMilliseconds(20));
        }

        var stop = Assert.Throws<InvalidOperationException>(() => import.GetAwaiter().GetResult());
        Assert.Equal("Streaming state not initialized", stop.Message);
        // The document was already created and stored in the context before the import stopped.
        var imported = context.Document!;
        Assert.NotSame(source, imported);
        Assert.Equal(UnitSystem.Meters, imported.ModelUnitSystem);
    }

    [Fact]
    public void EmptyImportReturnsNoReferences()
    {
        // With no requests, the result is read without pumping the session.
        var import = plugin.Get<RhinoImportBridge>().ImportEntities([], CancellationToken.None);

        Assert.Empty(import.GetAwaiter().GetResult());
    }
}
