/*
 * Converts boards and other objects between the domain model and the JSON model, using
 * AlmetiaObjectConverter in both directions and AlmetiaJsonSerializer in between. The main test
 * builds a nested domain board, converts and serializes it, then reads it back as the JSON
 * interface type, so the serializer has to restore each concrete type. It converts the result back
 * to the domain and compares it field by field, including the container ids the trip fills in. The
 * smaller tests start from JSON models: a view without a name, detail levels on a static asset,
 * and external ids resolved against an optional map from ExternalId to Guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Model.Geometry2;
using Almetia.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.Converter;
using Xunit;
using JsonModel = Almetia.Core.Serialization.Json.Model;
using MathTransform = Almetia.Core.Model.Math.Transform;

namespace Almetia.Tests;

public class ConversionTests
{
    [Fact]
    public void DomainBoardRoundTripsThroughTheJsonModel()
    {
        var boardId = Guid.NewGuid();
        var frameId = Guid.NewGuid();
        var textId = Guid.NewGuid();
        var pointId = Guid.NewGuid();
        var viewportId = Guid.NewGuid();
        var viewId = Guid.NewGuid();
        var instanceId = Guid.NewGuid();
        var assetId = Guid.NewGuid();
        // The text sits inside the frame below, so its ContainerId after the round trip shows
        // whether nesting carries through two levels. Order and ContainedProperties.Order get
        // different values (2 and 1.5), so a mix-up between them fails the test.
        var text = new TextObject
        {
            ObjectId = textId,
            Content = "north wall",
            Width = 3,
            Order = 2,
            Plane = new Plane { Hessian = new[] { 0.0, 0.0, 1.0, 0.0 } },
            ContainedProperties = new ContainedProperties { Order = 1.5 },
            Styles = new IStyleComponent[] { new StrokeComponent { Color = new StyleColor { R = 200 }, LineStyle = StrokeLineType.Dashed, LineWidth = 2 } },
        };
        // Assert.Collection further down checks the contained objects in exactly this order.
        // Adding, removing or reordering an entry here means changing the matching inspector
        // there.
        var board = new Board
        {
            ObjectId = boardId,
            Name = "Plan",
            Dimensionality = BoardDimensionality.TwoD,
            Properties = new Dictionary<string, string> { ["discipline"] = "arch" },
            ContainedAlmetiaObjects = new List<IAlmetiaObject>
            {
                new Frame { ObjectId = frameId, Name = "Frame A", Width = 2, Height = 1, AlmetiaObjects = new List<IAlmetiaObject> { text } },
                new AlmetiaPoint { ObjectId = pointId, X = 1, Y = 2, Z = 3, Unit = Unit.Meter },
                new ExternalLine("line-9", ExternalIdType.Revit)
                {
                    Start = new Point { X = 0, Y = 0, Z = 0, Unit = Unit.Foot },
                    End = new Point { X = 10, Y = 0, Z = 0, Unit = Unit.Foot },
                },
                new Viewport
                {
                    ObjectId = viewportId,
                    Name = "Detail 1",
                    Scale = new Scale { Factor = 50, ScaleString = "1:50" },
                    Bounds = new Outline2 { Min = new Point2 { X = -1, Y = -2 }, Max = new Point2 { X = 3, Y = 4 } },
                    ViewReference = new AlmetiaReference(viewId),
                },
                new AlmetiaAssetInstance
                {
                    ObjectId = instanceId,
                    Name = "Chair",
                    Asset = new AlmetiaReference(assetId),
                    Order = 4,
                    Transform = new MathTransform { TransformMatrix = new List<IList<double>> { new List<double> { 1, 0, 0, 5 }, new List<double> { 0, 1, 0, 6 }, new List<double> { 0, 0, 1, 0 }, new List<double> { 0, 0, 0, 1 } } },
                },
            },
        };

        // Domain to JSON model, over the wire, and back, as the plug-in does with boards.
        var json = AlmetiaJsonSerializer.Serialize(AlmetiaObjectConverter.Convert(board));
        // Deserializing to JsonModel.IAlmetiaObject rather than a concrete type makes the
        // serializer take the type from the JSON itself. IsType then checks that the converter
        // maps it back to a Board.
        var back = Assert.IsType<Board>(AlmetiaObjectConverter.Convert(AlmetiaJsonSerializer.Deserialize<JsonModel.IAlmetiaObject>(json)));

        Assert.Equal((boardId, "Plan", BoardDimensionality.TwoD), (back.ObjectId, back.Name, back.Dimensionality));
        Assert.Equal("arch", back.Properties["discipline"]);
        Assert.Collection(back.ContainedAlmetiaObjects,
            o =>
            {
                var frame = Assert.IsType<Frame>(o);
                // The input frame has no ContainerId, so expecting the board's id here shows that
                // conversion derives it from the containing object. The Guid? cast makes the tuple
                // element type match the nullable property.
                Assert.Equal((frameId, "Frame A", 2.0, 1.0, (Guid?)boardId), (frame.ObjectId, frame.Name, frame.Width, frame.Height, frame.ContainerId));
                var textBack = Assert.IsType<TextObject>(Assert.Single(frame.AlmetiaObjects));
                // The same derivation one level down: the text's container is the frame, not the
                // board.
                Assert.Equal((textId, "north wall", 3.0, 2.0, (Guid?)frameId), (textBack.ObjectId, textBack.Content, textBack.Width, textBack.Order, textBack.ContainerId));
                Assert.Equal(1.5, textBack.ContainedProperties.Order);
                var stroke = Assert.IsType<StrokeComponent>(Assert.Single(textBack.Styles));
                // The byte cast is needed because the tuples are compared as a whole, and an int
                // 200 would give a different tuple type than the byte R property.
                Assert.Equal(((byte)200, StrokeLineType.Dashed, 2), (stroke.Color.R, stroke.LineStyle, stroke.LineWidth));
            },
            o =>
            {
                var point = Assert.IsType<AlmetiaPoint>(o);
                Assert.Equal((pointId, 1.0, 2.0, 3.0, Unit.Meter), (point.ObjectId, point.X, point.Y, point.Z, point.Unit));
            },
            o =>
            {
                // No Almetia id: the line keeps its source identity and its end points stay plain points.
                var line = Assert.IsType<ExternalLine>(o);
                Assert.Equal(("line-9", ExternalIdType.Revit), (line.ExternalId, line.ExternalIdType));
                // The input line got its external id only through the constructor. These values
                // show that SourceProperties is filled from that id on the way back.
                Assert.Equal(("line-9", (ExternalIdType?)ExternalIdType.Revit), (line.SourceProperties.SourceId, line.SourceProperties.SourceSystem));
                // IsType checks the exact type, so an end point that comes back as a subclass of
                // Point fails here.
                Assert.IsType<Point>(line.End);
                Assert.Equal((10.0, Unit.Foot), (line.End.X, line.End.Unit));
            },
            o =>
            {
                var viewport = Assert.IsType<Viewport>(o);
                // Factor is read through Value, so a null factor after the round trip throws
                // instead of producing an unequal tuple.
                Assert.Equal((viewportId, "Detail 1", 50.0, "1:50"), (viewport.ObjectId, viewport.Name, viewport.Scale.Factor.Value, viewport.Scale.ScaleString));
                Assert.Equal((-1.0, 4.0), (viewport.Bounds.Min.X, viewport.Bounds.Max.Y));
                Assert.Equal(viewId, Assert.IsType<AlmetiaReference>(viewport.ViewReference).ObjectId);
            },
            o =>
            {
                var instance = Assert.IsType<AlmetiaAssetInstance>(o);
                Assert.Equal((instanceId, "Chair", 4.0), (instance.ObjectId, instance.Name, instance.Order));
                Assert.Equal(assetId, Assert.IsType<AlmetiaReference>(instance.Asset).ObjectId);
                // SelectMany flattens the 4x4 matrix row by row. The 5 and 6 at the end of the
                // first two rows are the translation entries and must keep their places.
                Assert.Equal(new double[] { 1, 0, 0, 5, 0, 1, 0, 6, 0, 0, 1, 0, 0, 0, 0, 1 }, instance.Transform.TransformMatrix.SelectMany(r => r));
            });
    }

    [Fact]
    public void AViewReadWithoutANameConvertsBackToJson()
    {
        var viewId = Guid.NewGuid();
        // Name is left unset, so the JSON read back carries no name.
        var json = AlmetiaJsonSerializer.Serialize<JsonModel.IAlmetiaObject>(new JsonModel.View { AlmetiaObjectId = viewId, Properties = new Dictionary<string, string> { ["level"] = "L2" } });
        var view = Assert.IsType<AlmetiaView>(AlmetiaObjectConverter.Convert(AlmetiaJsonSerializer.Deserialize<JsonModel.IAlmetiaObject>(json)));

        var back = Assert.IsType<JsonModel.View>(AlmetiaObjectConverter.Convert(view));
        // The expected null shows that a missing name stays null through both conversions rather
        // than being replaced.
        Assert.Equal((viewId, null, "L2"), (back.AlmetiaObjectId, back.Name, back.Properties["level"]));
    }

    [Fact]
    public void AnAssetReadWithDetailLevelsCarriesThemIntoTheCoreModel()
    {
        var levelsId = Guid.NewGuid();
        // Only AlmetiaObjectId and DetailLevels are given, so the check below covers just the
        // mapping of the detail-levels representation.
        var json = AlmetiaJsonSerializer.Serialize<JsonModel.IAlmetiaObject>(new JsonModel.Assets.StaticAsset { AlmetiaObjectId = Guid.NewGuid(), DetailLevels = new JsonModel.Representation { RepresentationId = levelsId, MimeType = "application/json" } });
        var asset = Assert.IsType<StaticAsset>(AlmetiaObjectConverter.Convert(AlmetiaJsonSerializer.Deserialize<JsonModel.IAlmetiaObject>(json)));

        Assert.Equal((levelsId, "application/json"), (asset.DetailLevels?.RepresentationId, asset.DetailLevels?.MimeType));
    }

    [Fact]
    public void IncomingObjectsResolveExternalIdsThroughTheMapOrStayExternal()
    {
        var mappedId = Guid.NewGuid();
        // The key pairs an id with its source system. The same id string from another system is
        // therefore a different key, which the second case relies on.
        var map = new Dictionary<ExternalId, Guid> { [new ExternalId("door-1", ExternalIdType.Rhino)] = mappedId };
        // Builds a reference that has only source properties and no Almetia id, the case in which
        // the map is consulted.
        JsonModel.Reference ExternalReference(string id, uint system) => new() { SourceProperties = new JsonModel.SourceProperties { SourceId = id, SourceSystem = system } };

        // Known in the map: the reference points at the mapped Almetia object.
        var mapped = AlmetiaObjectConverter.Convert(ExternalReference("door-1", (uint)ExternalIdType.Rhino), externalIdMap: map);
        Assert.Equal(mappedId, Assert.IsType<AlmetiaReference>(mapped).ObjectId);

        // The same id from another system is not in the map and stays external.
        var external = Assert.IsType<ExternalReference>(AlmetiaObjectConverter.Convert(ExternalReference("door-1", (uint)ExternalIdType.Revit), externalIdMap: map));
        Assert.Equal(("door-1", ExternalIdType.Revit), (external.ExternalId, external.ExternalIdType));

        // An explicit Almetia id always wins over the map.
        var ownId = Guid.NewGuid();
        var own = new JsonModel.Reference { AlmetiaObjectId = ownId, ExternalId = "door-1", ExternalIdType = (uint)ExternalIdType.Rhino };
        // This reference also carries an external id that is in the map, yet the result has ownId
        // rather than mappedId.
        Assert.Equal(ownId, Assert.IsType<AlmetiaReference>(AlmetiaObjectConverter.Convert(own, externalIdMap: map)).ObjectId);

        // Without any identity a reference cannot be resolved; images must be native.
        Assert.Throws<AlmetiaObjectJsonConverterException>(() => AlmetiaObjectConverter.Convert(new JsonModel.Reference(), externalIdMap: map));
        // A static asset known only by an external id is refused with NotImplementedException, a
        // different exception type from the unresolvable reference above.
        Assert.Throws<NotImplementedException>(() => AlmetiaObjectConverter.Convert(
            new JsonModel.Assets.StaticAsset { ExternalId = "img", ExternalIdType = (uint)ExternalIdType.Revit }, externalIdMap: map));
    }
}
