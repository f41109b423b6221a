using System.Drawing;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Tests;

[Collection(nameof(RevitAddinHost))]
public class ExtractionTests(RevitAddinHost host)
{
    /// <summary>
    /// The 3-D publish of a new asset: the document is extracted through its publishing view and every pending
    /// conversion becomes domain objects, from the elements' geometry (feet) in metres, with the view's thumbnail.
    /// </summary>
    [Fact]
    public void DocumentIsExtractedAndConvertedToDomainObjects()
    {
        var document = host.Open("office.json");
        var creation = host.CreatePublishTask(document, (View3D)document.GetElement(new ElementId(30)), 1, "Office");
        var converter = host.Get<DesignAppConverter>();
        var objects = creation.StreamTask.PendingConversions
            .SelectMany(p => converter.ToAlmetia(p, CancellationToken.None).Objects)
            .ToList();

        var documentAsset = objects.OfType<DomainThreeDModelDynamicAsset>().First(a => a.ParentObjectId == null);
        Assert.Equal("Office", documentAsset.Name);

        // Its thumbnail: the publishing view exported 512 pixels wide and read back as a PNG.
        using (var thumbnail = Image.FromStream(new MemoryStream(documentAsset.Thumbnail!.Data!)))
        {
            Assert.Equal(512, thumbnail.Width);
        }

        // The desk's type becomes an asset holding the type's geometry once; the desk places it.
        var deskAsset = objects.OfType<DomainThreeDModelDynamicAsset>().Single(a => a.ParentObjectId == documentAsset.ObjectId);
        var deskMesh = Assert.Single(objects.OfType<DomainMesh>(), m => m.ParentObjectId == deskAsset.ObjectId);
        Assert.Equal(24, deskMesh.Vertices!.Count / 3);
        Assert.Equal(0.762, deskMesh.Vertices.Max(), 6);
        var desk = Assert.Single(objects.OfType<DomainAssetInstance>());
        Assert.Equal(deskAsset.ObjectId, desk.ReferenceAssetId);
        Assert.Equal([2.4384, 1.8288, 0.0], desk.TransformationMatrix![12..15].Select(v => Math.Round(v, 6)));

        // Each wall is one mesh under the document asset, in metres: the 20 ft wall runs from 0 to 6.096 m.
        var walls = objects.OfType<DomainMesh>().Where(m => m.ExternalProperties?.RevitCategoryValue?.Value == DomainRevitCategory.Walls).ToList();
        Assert.Equal(2, walls.Count);
        Assert.All(walls, w => Assert.Equal(documentAsset.ObjectId, w.ParentObjectId));
        Assert.Contains(walls, w => Math.Abs(Xs(w).Max() - 6.096) < 1e-6 && Math.Abs(Xs(w).Min()) < 1e-6);
    }

    /// <summary>
    /// A workshared element lists its workset among its parameters, and the workset is one of the built-in parameters
    /// that every element's properties take: it is taken once, and the element keeps all its parameters.
    /// </summary>
    [Fact]
    public void WorksharedElementKeepsItsParameters()
    {
        var document = host.Open("workshared.json");
        var creation = host.CreatePublishTask(document, (View3D)document.GetElement(new ElementId(30)), 1, "Workshared");
        var converter = host.Get<DesignAppConverter>();
        var wall = creation.StreamTask.PendingConversions
            .SelectMany(p => converter.ToAlmetia(p, CancellationToken.None).Objects)
            .OfType<DomainMesh>()
            .Single(m => m.ExternalProperties?.RevitCategoryValue?.Value == DomainRevitCategory.Walls);
        Assert.Contains("W1", wall.Properties!.Values);
    }

    /// <summary>
    /// The reference box of a stairs landing turned in plan lies along its footprint: the 10 ft square landing, its
    /// sides along (3, 4) and (-4, 3), is 3.048 m across both ways, not the 14 ft of the world axes.
    /// </summary>
    [Fact]
    public void RotatedLandingGetsItsReferenceBoxAlongItsFootprint()
    {
        var document = host.Open("rotated-landing.json");
        var view = (View3D)document.GetElement(new ElementId(30));
        var meshes = host.OnMainThread(() => StairsExporter.Export((Stairs)document.GetElement(new ElementId(200)), view, new GeometryElementCache(view),
            new UnitSettings(DomainUnit.Foot, DomainUnit.Meter), Guid.NewGuid(), -1, new DomainExternalProperties(), null, true, NullLogger.Instance));
        var planes = meshes[0].ReferenceGeometry!.Entries!.ToDictionary(e => e.Name!, e => e.Plane!.Origin);
        Assert.Equal(3.048, Math.Sqrt(planes["landing_1_box_min_x"].DistanceSquared(planes["landing_1_box_max_x"])), 6);
        Assert.Equal(3.048, Math.Sqrt(planes["landing_1_box_min_y"].DistanceSquared(planes["landing_1_box_max_y"])), 6);
    }

    private static IEnumerable<double> Xs(DomainMesh mesh) => mesh.Vertices!.Where((_, i) => i % 3 == 0);
}
