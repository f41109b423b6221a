/*
 * Round-trips the JSON data model through AlmetiaJsonSerializer and checks its rules. Each object
 * carries a type code that the reader dispatches on to rebuild the concrete class, and nested
 * objects and style components come back as their own types. Timestamps are written as ISO UTC
 * text whatever the current culture, and unknown or missing type codes are refused. It also checks
 * that AlmetiaObjectFactory.CreateBareObject makes an empty JSON object for a type code and
 * refuses codes that have none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Almetia.Core.Model.Geometry2;
using Almetia.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.Factory;
using Xunit;
using CoreModel = Almetia.Core.Model;
using JsonModel = Almetia.Core.Serialization.Json.Model;
using JsonGeometry = Almetia.Core.Serialization.Json.Model.Geometry;

namespace Almetia.Tests;

public class JsonModelTests
{
    /// <summary>
    /// These ids are created once per run and shared by the fixture and the assertions, so each
    /// object can be found again after the round trip.
    /// </summary>
    private static readonly Guid BoardId = Guid.NewGuid();
    private static readonly Guid FrameId = Guid.NewGuid();
    private static readonly Guid TextId = Guid.NewGuid();
    private static readonly Guid SketchId = Guid.NewGuid();
    private static readonly Guid ReferencedId = Guid.NewGuid();

    /// <summary>
    /// The fixture holds one object of each kind the first test checks after the round trip: a
    /// frame with nested text and styles, a sketch line, a geometry point with source properties,
    /// and a bare reference.
    /// </summary>
    private static JsonModel.Board BuildBoard() => new()
    {
        AlmetiaObjectId = BoardId,
        Name = "Plan",
        Properties = new Dictionary<string, string> { ["discipline"] = "arch" },
        AlmetiaObjects = new List<JsonModel.IAlmetiaObject>
        {
            new JsonModel.Frame
            {
                AlmetiaObjectId = FrameId,
                Name = "Frame A",
                Width = 2,
                Height = 1,
                Plane = new Plane { Hessian = new[] { 0.0, 0.0, 1.0, -5.0 } },
                AlmetiaObjects = new List<JsonModel.IAlmetiaObject>
                {
                    new JsonModel.TextObject
                    {
                        AlmetiaObjectId = TextId,
                        ParentObjectId = FrameId,
                        Content = "north wall",
                        Width = 3,
                        Order = 1,
                        ChildOrder = 0.5,
                        Styles = new JsonModel.IStyleComponent[]
                        {
                            new JsonModel.FillComponent { Color = new JsonModel.StyleColor { R = 10, G = 20, B = 30, A = 0.5 }, OrderIdx = 1 },
                            new JsonModel.TextComponent { Color = new JsonModel.StyleColor { R = 1 }, Alignment = 2, Size = 12 },
                        },
                    },
                },
            },
            new JsonModel.SketchLine
            {
                AlmetiaObjectId = SketchId,
                UserPoints = new List<Point2> { new() { X = 0, Y = 0 }, new() { X = 4, Y = 3 } },
                Geometry = new Line2 { Start = new Point2 { X = 0, Y = 0 }, End = new Point2 { X = 4, Y = 3 } },
                Plane = new Plane { Hessian = new[] { 0.0, 0.0, 1.0, 0.0 } },
                Order = 2,
            },
            new JsonGeometry.Point
            {
                X = 1.5, Y = -2, Z = 3, Unit = (byte)CoreModel.Geometry.Unit.Meter,
                SourceProperties = new JsonModel.SourceProperties { SourceId = "wall-17", SourceSystem = (uint)CoreModel.ExternalIdType.Revit, SourceTags = Array.Empty<uint>() },
            },
            new JsonModel.Reference { AlmetiaObjectId = ReferencedId },
        },
    };

    [Fact]
    public void BoardWithMixedObjectsRoundTripsThroughTheSerializer()
    {
        // The board is written through the IAlmetiaObject type, as a caller holding only the
        // interface would, and the type code still appears in the output.
        var json = AlmetiaJsonSerializer.Serialize<JsonModel.IAlmetiaObject>(BuildBoard());

        // The type code travels with each object; it is what the reader dispatches on.
        using (var document = JsonDocument.Parse(json))
        {
            // The code is written as a JSON string: "6" on the board and "7" on its first child,
            // the frame.
            Assert.Equal("6", document.RootElement.GetProperty("almetiaObjectType").GetString());
            Assert.Equal("7", document.RootElement.GetProperty("almetiaObjects")[0].GetProperty("almetiaObjectType").GetString());
        }

        // It is read back through the interface too, so only the type code decides that a Board
        // comes out.
        var board = Assert.IsType<JsonModel.Board>(AlmetiaJsonSerializer.Deserialize<JsonModel.IAlmetiaObject>(json));
        Assert.Equal(BoardId, board.AlmetiaObjectId);
        Assert.Equal("arch", board.Properties["discipline"]);
        // The children keep both their order and their concrete types: frame, sketch line, point,
        // reference.
        Assert.Collection(board.AlmetiaObjects,
            o =>
            {
                var frame = Assert.IsType<JsonModel.Frame>(o);
                // The nullable id comes back with a value, and Width and Height come back as the
                // doubles 2 and 1.
                Assert.Equal((FrameId, "Frame A", 2.0, 1.0), (frame.AlmetiaObjectId.Value, frame.Name, frame.Width, frame.Height));
                Assert.Equal(new[] { 0.0, 0.0, 1.0, -5.0 }, frame.Plane.Hessian);
                var text = Assert.IsType<JsonModel.TextObject>(Assert.Single(frame.AlmetiaObjects));
                Assert.Equal(("north wall", 3.0, 0.5), (text.Content, text.Width, text.ChildOrder.Value));
                // The style array is polymorphic as well: each component comes back as its own
                // class in its original position.
                var fill = Assert.IsType<JsonModel.FillComponent>(text.Styles[0]);
                // Alpha is nullable in StyleColor; it was set only on the fill color, so Value is
                // read there alone.
                Assert.Equal((10, 20, 30, 0.5), (fill.Color.R, fill.Color.G, fill.Color.B, fill.Color.A.Value));
                Assert.Equal(2, Assert.IsType<JsonModel.TextComponent>(text.Styles[1]).Alignment);
            },
            o =>
            {
                var sketch = Assert.IsType<JsonModel.SketchLine>(o);
                Assert.Equal(SketchId, sketch.AlmetiaObjectId);
                // The line geometry keeps its end point (4, 3), and the user points stay alongside
                // it as a separate list.
                Assert.Equal((4.0, 3.0), (sketch.Geometry.End.X, sketch.Geometry.End.Y));
                Assert.Equal(2, sketch.UserPoints.Count);
            },
            o =>
            {
                // A point from the geometry namespace sits in the same list and is read back
                // together with its source properties.
                var point = Assert.IsType<JsonGeometry.Point>(o);
                Assert.Equal((1.5, -2.0, 3.0), (point.X, point.Y, point.Z));
                Assert.Equal("wall-17", point.SourceProperties.SourceId);
            },
            o => Assert.Equal(ReferencedId, Assert.IsType<JsonModel.Reference>(o).AlmetiaObjectId));
    }

    [Fact]
    public void TimestampsTravelAsIsoUtcTextWhateverTheCulture()
    {
        // The culture is saved so the finally block can put it back even when an assertion fails;
        // setting CurrentCulture changes the current thread's culture.
        var culture = CultureInfo.CurrentCulture;
        // Thai culture counts years in the Buddhist calendar.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            // Formatted with the Thai culture's calendar, this year would read 2567 (2024 + 543);
            // the expected text keeps 2024.
            var modified = new DateTime(2024, 1, 1, 8, 30, 0, DateTimeKind.Utc);
            var json = AlmetiaJsonSerializer.Serialize<JsonModel.IAlmetiaObject>(new JsonModel.Board { AlmetiaObjectId = BoardId, Name = "Plan", ModifiedTimestamp = modified });
            // The exact string pins the format: fixed-width fields, three fraction digits and Z
            // for UTC.
            Assert.Contains("\"modifiedTimestamp\":\"2024-01-01T08:30:00.000Z\"", json);

            // ModifiedTimestamp is nullable; the board above set it, so it has a value here.
            var back = AlmetiaJsonSerializer.Deserialize<JsonModel.IAlmetiaObject>(json).ModifiedTimestamp!.Value;
            // DateTime equality compares ticks and ignores Kind, hence the separate check that Utc
            // comes back.
            Assert.Equal((modified, DateTimeKind.Utc), (back, back.Kind));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void UnknownOrMissingTypeCodesAreRejected()
    {
        // Code 4 is unassigned: the reader refuses it rather than guessing a type.
        var unknown = Assert.Throws<NotSupportedException>(() =>
            AlmetiaJsonSerializer.Deserialize<JsonModel.IAlmetiaObject>("{\"almetiaObjectId\":\"" + Guid.NewGuid() + "\",\"almetiaObjectType\":4}"));
        // The message names the refused code. Here the code is a JSON number, not the string the
        // writer emits, and it is still read far enough to be refused as unsupported.
        Assert.Contains("4", unknown.Message);
        // A missing type code is a JSON format error, not an unsupported type.
        Assert.Throws<JsonException>(() => AlmetiaJsonSerializer.Deserialize<JsonModel.IAlmetiaObject>("{\"name\":\"no type\"}"));

        // Edges and unassigned codes get no bare JSON object either.
        Assert.Throws<InvalidOperationException>(() => AlmetiaObjectFactory.CreateBareObject(CoreModel.AlmetiaObjectType.Edge, Guid.NewGuid()));
        // Any int casts to the enum, so code 4 reaches the factory and is refused there as well.
        Assert.Throws<InvalidOperationException>(() => AlmetiaObjectFactory.CreateBareObject((CoreModel.AlmetiaObjectType)4, Guid.NewGuid()));
        // The third argument is the parent id; SketchId and BoardId are reused here only as two
        // distinct ids.
        var sheet = Assert.IsType<JsonModel.Assets.Sheet>(AlmetiaObjectFactory.CreateBareObject(CoreModel.AlmetiaObjectType.Sheet, SketchId, BoardId));
        Assert.Equal((SketchId, BoardId), (sheet.AlmetiaObjectId.Value, sheet.ParentObjectId.Value));
    }
}
