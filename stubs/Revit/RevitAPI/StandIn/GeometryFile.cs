// Part of the Revit API stand-in (RevitAPI), not of Revit's API: reads an element's geometry from its document file.
// An element's "geometry" is a list of objects in model coordinates (feet), each one of:
//   { "box": { "min": [x,y,z], "max": [x,y,z] }, "material": 300 }     a box-shaped solid
//   { "solid": [ [[x,y,z], ...], ... ], "material": 300 }              a solid from planar faces, each a polygon whose
//                                                                      vertices run counter-clockwise seen from outside
//   { "mesh": { "vertices": [[x,y,z], ...], "triangles": [[0,1,2], ...] }, "material": 300 }
//   { "line": [[x,y,z], [x,y,z]] }   { "arc": [start, end, pointOnArc] }   { "point": [x,y,z] }   { "polyline": [[x,y,z], ...] }
// A family instance without geometry of its own shows its symbol's geometry placed by its transform. The file keeps
// the list as written (a saved document carries it in "properties", under "Geometry").
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.StandIn
{
    internal static class GeometryFile
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Element, List<GeometryObject>> Parsed = new();

        internal static IEnumerable<GeometryObject> Read(Element element)
        {
            if (!element.Properties.TryGetValue("Geometry", out var value) || value.ValueKind != JsonValueKind.Array)
            {
                return Enumerable.Empty<GeometryObject>();
            }

            return Parsed.GetValue(element, _ => value.EnumerateArray().Select(ReadObject).ToList());
        }

        private static GeometryObject ReadObject(JsonElement item)
        {
            var material = item.TryGetProperty("material", out var m) && m.ValueKind == JsonValueKind.Number
                ? new ElementId(m.GetInt64())
                : ElementId.InvalidElementId;
            if (item.TryGetProperty("box", out var box))
            {
                return Box(DocumentFile.ReadXyz(box.GetProperty("min")), DocumentFile.ReadXyz(box.GetProperty("max")), material);
            }

            if (item.TryGetProperty("solid", out var solid))
            {
                return new Solid(solid.EnumerateArray().Select(face => new PlanarFace(face.EnumerateArray().Select(DocumentFile.ReadXyz), material)));
            }

            if (item.TryGetProperty("mesh", out var mesh))
            {
                var vertices = mesh.GetProperty("vertices").EnumerateArray().Select(DocumentFile.ReadXyz);
                var triangles = mesh.GetProperty("triangles").EnumerateArray().Select(t => (t[0].GetInt32(), t[1].GetInt32(), t[2].GetInt32()));
                return new Mesh(vertices, triangles) { MaterialElementId = material };
            }

            if (item.TryGetProperty("line", out var line))
            {
                return Line.CreateBound(DocumentFile.ReadXyz(line[0]), DocumentFile.ReadXyz(line[1]));
            }

            if (item.TryGetProperty("arc", out var arc))
            {
                return Arc.Create(DocumentFile.ReadXyz(arc[0]), DocumentFile.ReadXyz(arc[1]), DocumentFile.ReadXyz(arc[2]));
            }

            if (item.TryGetProperty("point", out var point))
            {
                return Point.Create(DocumentFile.ReadXyz(point));
            }

            if (item.TryGetProperty("polyline", out var polyline))
            {
                return PolyLine.Create(polyline.EnumerateArray().Select(DocumentFile.ReadXyz).ToList());
            }

            throw new InvalidDataException("A geometry object needs box, solid, mesh, line, arc, point or polyline.");
        }

        /// <summary>The six faces of the box between two corners, outward.</summary>
        internal static Solid Box(XYZ min, XYZ max, ElementId material)
        {
            XYZ P(int x, int y, int z) => new(x == 0 ? min.X : max.X, y == 0 ? min.Y : max.Y, z == 0 ? min.Z : max.Z);
            var faces = new[]
            {
                new[] { P(0, 0, 0), P(0, 1, 0), P(1, 1, 0), P(1, 0, 0) },
                new[] { P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1) },
                new[] { P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1) },
                new[] { P(0, 1, 0), P(0, 1, 1), P(1, 1, 1), P(1, 1, 0) },
                new[] { P(0, 0, 0), P(0, 0, 1), P(0, 1, 1), P(0, 1, 0) },
                new[] { P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1) },
            };
            return new Solid(faces.Select(f => new PlanarFace(f, material)));
        }
    }
}
