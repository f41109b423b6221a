/*
 * Tests for the core transport and geometry code. Domain objects are sent through the entity
 * converter and parsed back, a model root is checked for its IFC document-reference component, a
 * mesh is exported to GLB and re-read with SharpGLTF, and the WKB writer's byte layout is checked.
 * The RoundTrip helper and the shared ModelId link the converter and parser tests.
 */
using SharpGLTF.Schema2;
using Xunit;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.WkbGeometry;

namespace Zalsavex.Plugin.Core.Tests;

public class EntityConverterTests
{
    /// <summary>
    /// Created once for the class and passed to both the converter and the parser, so both ends
    /// work against the same model; it is also the model root's own id in the IFC test.
    /// </summary>
    private static readonly Guid ModelId = Guid.NewGuid();

    private static DomainObject? RoundTrip(DomainObject domainObject)
    {
        // The entity is asserted non-null before parsing, so a conversion that yields nothing
        // fails here rather than inside the parser.
        var entity = DomainToGrpcChangesetConverter.ToEntity(domainObject, ModelId, [], instanceProperties: true);
        Assert.NotNull(entity);
        return ZalsavexEntityChangeParser.ToDomainObject(entity, ModelId);
    }

    [Fact]
    public void LevelSurvivesTheTripThroughAnEntity()
    {
        var level = new DomainLevel
        {
            ObjectId = Guid.NewGuid(),
            Name = "Level 2",
            ElevationMeters = 3.5,
            ExtentWidthMeters = 20,
            ExtentDepthMeters = 10,
            ExtentCenterXMeters = 1,
            ExtentCenterYMeters = 2,
        };

        var back = Assert.IsType<DomainLevel>(RoundTrip(level));

        Assert.Equal(level.ObjectId, back.ObjectId);
        Assert.Equal("Level 2", back.Name);
        Assert.Equal(3.5, back.ElevationMeters, 9);
        Assert.Equal(20, back.ExtentWidthMeters);
        Assert.Equal(2, back.ExtentCenterYMeters);
    }

    [Fact]
    public void MeshKeepsItsIdentityAndADeletionComesBackDeleted()
    {
        var mesh = new DomainMesh
        {
            ObjectId = Guid.NewGuid(),
            Name = "Box",
            Properties = new Dictionary<string, string> { ["Material"] = "Concrete" },
            Vertices = [0, 0, 0, 1, 0, 0, 0, 1, 0],
            Faces = [3, 0, 1, 2],
            Unit = DomainUnit.Meter,
        };

        var back = Assert.IsType<DomainMesh>(RoundTrip(mesh));
        Assert.Equal(mesh.ObjectId, back.ObjectId);
        Assert.Equal("Box", back.Name);
        Assert.Equal("Concrete", back.Properties!["Material"]);

        // The deletion carries only the mesh's id, yet it must parse back as an object with that
        // id in the Deleted state.
        var deleted = RoundTrip(new DomainDeletedChangeObject { ObjectId = mesh.ObjectId });
        Assert.Equal(mesh.ObjectId, deleted!.ObjectId);
        Assert.Equal(DomainObjectState.Deleted, deleted.State);
    }

    [Fact]
    public void ModelRootCarriesADocumentReference()
    {
        var model = new DomainThreeDModelDynamicAsset { ObjectId = ModelId, Name = "Tower", IsModel = true };

        var entity = DomainToGrpcChangesetConverter.ToEntity(model, ModelId, [], instanceProperties: true);

        // Exactly one component may carry the IFC tag; its bytes are parsed as a protobuf
        // IfcValue.
        var ifc = Assert.Single(entity.Components, c => c.TypeTag == ComponentTypeTags.IfcValue);
        Assert.Equal(Zalsavex.Data.External.V1.Ifc.DocumentReference, Zalsavex.Data.External.V1.IfcValue.Parser.ParseFrom(ifc.Value).Value);
    }

    [Fact]
    public void UnnamedInstanceKeepsItsTurnThroughAnEntity()
    {
        // A quarter turn about Z with a translation, laid out as the hosts write it: rows are the
        // basis vectors, the translation is the last row.
        double[] quarterTurn = [0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1, 0, 5, 6, 7, 1];
        var instance = new DomainAssetInstance { ObjectId = Guid.NewGuid(), ReferenceAssetId = Guid.NewGuid(), TransformationMatrix = quarterTurn };

        var back = Assert.IsType<DomainAssetInstance>(RoundTrip(instance));

        Assert.Equal(instance.ReferenceAssetId, back.ReferenceAssetId);
        // Rounding to 9 places absorbs floating-point drift from the trip, since the expected
        // entries are exact integers.
        Assert.Equal(quarterTurn, back.TransformationMatrix!.Select(v => Math.Round(v, 9)));
    }

    [Fact]
    public void MeshExportsAsGlbWithItsTrianglesAndColour()
    {
        // Each face starts with its vertex count: [4, 0, 1, 2, 3] is a quad and [3, 0, 1, 2] a
        // triangle. The quad splits into two triangles, giving the 3 checked below. The 12
        // coordinates give 4 positions, and an opacity of 0.5 must yield BLEND.
        var mesh = new DomainMesh
        {
            Vertices = [0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0],
            Faces = [4, 0, 1, 2, 3, 3, 0, 1, 2],
            BaseColor = new DomainBaseColor { R = 1 },
            Opacity = 0.5,
        };

        // The GLB buffer sequence is flattened into one array so SharpGLTF can parse it.
        var glb = System.Buffers.BuffersExtensions.ToArray(mesh.GetGlbMesh());
        var model = ModelRoot.ParseGLB(glb);

        var primitive = Assert.Single(Assert.Single(model.LogicalMeshes).Primitives);
        Assert.Equal(3, primitive.GetTriangleIndices().Count());
        Assert.Equal(4, primitive.GetVertexAccessor("POSITION").Count);
        Assert.Equal(AlphaMode.BLEND, primitive.Material.Alpha);
        Assert.True(primitive.Material.DoubleSided);

        // A face header of 5 over a mesh with a single vertex must throw ConversionException
        // instead of producing a GLB.
        Assert.Throws<Exceptions.ConversionException>(() => new DomainMesh { Vertices = [0, 0, 0], Faces = [5, 0, 0, 0, 0, 0] }.GetGlbMesh());
    }

    [Fact]
    public void WkbPolygonIsWrittenAsAClosedLittleEndianRing()
    {
        // In the WKB output, byte 0 is 1 for little-endian, then come the type (3 for Polygon),
        // the ring count 1 and the point count 4. Points start at byte 13, 16 bytes each. Four
        // points with the repeated (2, 0) collapsed and the ring closed means point 3, at 13 + 48,
        // repeats the first.
        var polygon = WkbPolygon.TryCreate(new List<IReadOnlyList<(double X, double Y)>> { new List<(double, double)> { (0, 0), (2, 0), (2, 0), (2, 1) } });
        var wkb = WkbGeometryWriter.Write(polygon)!;

        Assert.Equal(1, wkb[0]);
        Assert.Equal(3u, BitConverter.ToUInt32(wkb, 1));
        Assert.Equal(1u, BitConverter.ToUInt32(wkb, 5));
        Assert.Equal(4u, BitConverter.ToUInt32(wkb, 9));
        Assert.Equal(BitConverter.ToDouble(wkb, 13), BitConverter.ToDouble(wkb, 13 + 3 * 16));
        // A ring of only two points cannot form a polygon, so TryCreate returns null.
        Assert.Null(WkbPolygon.TryCreate(new List<IReadOnlyList<(double X, double Y)>> { new List<(double, double)> { (0, 0), (1, 1) } }));
    }
}
