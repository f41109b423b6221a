using Rhino;
using Rhino.Geometry;
using Rhino.StandIn;
using Xunit;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Rhino.Extensions;
using Zalsavex.Plugin.Rhino.Extracting;
using Zalsavex.Plugin.Rhino.Metadata;
using Microsoft.Extensions.Options;

namespace Zalsavex.Plugin.Rhino.Tests;

[Collection(RhinoPluginCollection.Name)]
public class ConversionTests(RhinoPluginServices plugin)
{
    [Fact]
    public void DocumentWithMeshCurveAndBlockInstanceBecomesDomainObjects()
    {
        var doc = RhinoSession.Start(new Version(8, 0), null);
        var mesh = new Mesh();
        mesh.Vertices.AddVertices([new Point3d(0, 0, 0), new Point3d(1000, 0, 0), new Point3d(0, 1000, 0)]);
        mesh.Faces.AddFace(0, 1, 2);
        var meshId = doc.Objects.AddMesh(mesh);
        var curveId = doc.Objects.AddCurve(new PolylineCurve([new Point3d(0, 0, 0), new Point3d(2000, 0, 0), new Point3d(2000, 500, 0)]));
        var blockIndex = doc.InstanceDefinitions.Add("Chair", "", Point3d.Origin, [Brep.CreateFromBox(new BoundingBox(0, 0, 0, 500, 500, 900))!]);
        var instanceId = doc.Objects.AddInstanceObject(blockIndex, Transform.Translation(3000, 0, 0));

        var options = plugin.Get<IOptionsMonitor<CorePluginOptions>>().CurrentValue;
        var assetId = Guid.NewGuid();
        var conversionOptions = doc.CreateDocumentConversionOptions(options, assetId, "Office");
        var (snapshot, pending) = plugin.Get<RhinoDocConverter>().ToConversions(
            doc, new Snapshot(), assetId, Guid.NewGuid(), true, false, "Office", conversionOptions, CancellationToken.None);

        var converter = plugin.Get<DesignAppConverter>();
        var objects = pending.Select(p => converter.ToAlmetia(p, CancellationToken.None))
            .SelectMany(r => r.Objects).ToList();

        // Millimetres are published in metres: the mesh's 1000 mm edge is 1 m.
        var domainMesh = Assert.Single(objects.OfType<DomainMesh>(), m => m.ExternalProperties?.RhinoObjectBase?.RhinoObjectId == meshId);
        Assert.Equal(1.0, domainMesh.Vertices!.Max(), 6);
        Assert.Contains(objects, o => o.ExternalProperties?.RhinoObjectBase?.RhinoObjectId == curveId && o is DomainCurve or DomainPolyline);
        Assert.Contains(objects, o => o is DomainAssetInstance);
        Assert.True(snapshot.Objects.ContainsKey(instanceId));
        Assert.True(snapshot.Assets.ContainsKey(doc.InstanceDefinitions[blockIndex]!.Id));
    }
}
