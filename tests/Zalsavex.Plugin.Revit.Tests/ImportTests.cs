using Autodesk.Revit.DB;
using Xunit;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Import;

namespace Zalsavex.Plugin.Revit.Tests;

[Collection(nameof(RevitAddinHost))]
public class ImportTests(RevitAddinHost host)
{
    /// <summary>
    /// The import's work on one server mesh (as RevitImportBridge does for each entity): a closed 1 m cube, placed at
    /// 2 m along X, becomes a solid (planar faces merged from its triangles) in a direct shape of the document.
    /// </summary>
    [Fact]
    public void ServerMeshBecomesASolidDirectShapeInTheDocument()
    {
        var document = host.Open("office.json");
        var cube = new DomainMesh
        {
            ObjectId = Guid.NewGuid(),
            Vertices = [0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0, 0, 0, 1, 1, 0, 1, 1, 1, 1, 0, 1, 1],
            Faces = [3, 0, 2, 1, 3, 0, 3, 2, 3, 4, 5, 6, 3, 4, 6, 7, 3, 0, 1, 5, 3, 0, 5, 4, 3, 1, 2, 6, 3, 1, 6, 5, 3, 2, 3, 7, 3, 2, 7, 6, 3, 3, 0, 4, 3, 3, 4, 7],
        };
        double[] placement = [1, 0, 0, 2, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1];

        var prepared = PlanarFacePreparer.Prepare(cube, placement)!;
        var result = host.Get<RevitShapeBuilder>().BuildFromPrepared(prepared, ElementId.InvalidElementId, XYZ.Zero)!;
        Assert.Equal(TessellatedShapeBuilderOutcome.Solid, result.Outcome);

        DirectShape shape;
        using (var transaction = new Transaction(document, "Import"))
        {
            transaction.Start();
            shape = DirectShape.CreateElement(document, new ElementId(BuiltInCategory.OST_GenericModel));
            shape.SetShape(result.GetGeometricalObjects());
            transaction.Commit();
        }

        var solid = Assert.Single(shape.get_Geometry(new Autodesk.Revit.DB.Options()).OfType<Solid>());
        const double cubicFeet = 35.314666721;
        Assert.Equal(cubicFeet, solid.Volume, 4);
        Assert.Equal(6, solid.Faces.Size);
        var box = shape.get_BoundingBox(null)!;
        Assert.Equal(2 * 3.280839895, box.Min.X, 6);
        Assert.Equal(3 * 3.280839895, box.Max.X, 6);
    }
}
