// Part of the RhinoCommon stand-in, not of RhinoCommon: the stand-in's document file (its ".3dm"), JSON:
// {
//   "units": "Millimeters", "customUnit": { "name": "..", "metersPerUnit": 1.0 },   (customUnit only with CustomUnits)
//   "layers": [ { "id": "..", "name": "Default", "color": "#000000", "visible": true, "parent": "<layer id>" } ],
//   "materials": [ { "id": "..", "name": "..", "diffuse": "#FFFFFF", "transparency": 0.0, "texture": "file.png" } ],
//   "blocks": [ { "id": "..", "name": "Chair", "objects": [ <object> ] } ],
//   "objects": [ <object> ] }
// <object> = { "id": "..", "name": "..", "layer": 0, "colorSource": "ColorFromLayer", "color": "#000000",
//   "materialSource": "MaterialFromLayer", "material": -1, "visible": true,
//   "userDictionary": { "k": "v" }, "geometry": <geometry> }
// <geometry> = { "type": "point", "location": [x,y,z] } | { "type": "line", "from": [..], "to": [..] }
//   | { "type": "polyline", "points": [[..],..] } | { "type": "arc", "plane": { "origin", "x", "y" }, "radius", "angles": [a0,a1] }
//   | { "type": "nurbscurve", "order", "points", "weights", "knots" } | { "type": "polycurve", "segments": [..] }
//   | { "type": "mesh", "vertices": [[..],..], "faces": [[a,b,c,d],..] } (triangles repeat c as d)
//   | { "type": "planesurface", "plane", "x": [t0,t1], "y": [t0,t1] } | { "type": "brep", "faces": [ { "surface", "loop" } ] }
//   | { "type": "extrusion", "profile": <curve>, "height", "cap" } | { "type": "instancereference", "definition": "<block id>", "xform": [16 numbers, row by row] }
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.StandIn
{
    public static class DocumentFile
    {
        internal static RhinoDoc Read(string path, bool forTemplate)
        {
            var json = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            var doc = new RhinoDoc();
            if (!forTemplate) doc.Path = Path.GetFullPath(path);
            if (json["units"] is { } units && Enum.TryParse<UnitSystem>((string)units!, true, out var unitSystem)) doc.AdjustModelUnitSystem(unitSystem, false);
            if (json["customUnit"] is JsonObject custom)
            {
                doc.CustomUnitName = (string?)custom["name"] ?? string.Empty;
                doc.CustomMetersPerUnit = (double?)custom["metersPerUnit"] ?? 1.0;
            }
            if (json["layers"] is JsonArray layers)
            {
                var first = true;
                foreach (var node in layers)
                {
                    var layer = first ? doc.Layers[0] : new Layer();
                    layer.Id = Guid.TryParse((string?)node!["id"], out var id) ? id : layer.Id;
                    layer.Name = (string?)node["name"] ?? string.Empty;
                    layer.Color = ReadColor(node["color"], Color.Black);
                    layer.IsVisible = (bool?)node["visible"] ?? true;
                    layer.ParentLayerId = Guid.TryParse((string?)node["parent"], out var parent) ? parent : Guid.Empty;
                    if (!first) doc.Layers.Add(layer);
                    first = false;
                }
            }
            foreach (var node in json["materials"]?.AsArray() ?? [])
            {
                var material = new Material { Name = (string?)node!["name"] ?? string.Empty, DiffuseColor = ReadColor(node["diffuse"], Color.White), Transparency = (double?)node["transparency"] ?? 0 };
                if (Guid.TryParse((string?)node["id"], out var id)) material.Id = id;
                if ((string?)node["texture"] is { Length: > 0 } texture) material.SetBitmapTexture(texture);
                doc.Materials.Add(material);
            }
            foreach (var node in json["blocks"]?.AsArray() ?? [])
            {
                var definition = new InstanceDefinition { Name = (string?)node!["name"] ?? string.Empty };
                if (Guid.TryParse((string?)node["id"], out var id)) definition.Id = id;
                doc.InstanceDefinitions.AddLoaded(definition);
                foreach (var objectNode in node["objects"]?.AsArray() ?? [])
                {
                    var obj = ReadObject(objectNode!.AsObject());
                    doc.Objects.Attach(obj, definitionGeometry: true);
                    definition.Objects.Add(obj);
                }
            }
            foreach (var node in json["objects"]?.AsArray() ?? [])
            {
                doc.Objects.Attach(ReadObject(node!.AsObject()), definitionGeometry: false);
            }
            doc.Modified = false;
            return doc;
        }

        private static RhinoObject ReadObject(JsonObject node)
        {
            var attributes = new ObjectAttributes
            {
                Name = (string?)node["name"] ?? string.Empty,
                LayerIndex = (int?)node["layer"] ?? 0,
                ColorSource = Enum.TryParse<ObjectColorSource>((string?)node["colorSource"], out var colorSource) ? colorSource : ObjectColorSource.ColorFromLayer,
                ObjectColor = ReadColor(node["color"], Color.Black),
                MaterialSource = Enum.TryParse<ObjectMaterialSource>((string?)node["materialSource"], out var materialSource) ? materialSource : ObjectMaterialSource.MaterialFromLayer,
                MaterialIndex = (int?)node["material"] ?? -1,
                Visible = (bool?)node["visible"] ?? true
            };
            foreach (var pair in node["userDictionary"]?.AsObject() ?? []) attributes.UserDictionary.Set(pair.Key, (string)pair.Value!);
            var obj = DocObjects.Tables.ObjectTable.Create(GeometryBase.FromJson(node["geometry"]!.AsObject()), attributes);
            if (Guid.TryParse((string?)node["id"], out var id)) obj.Id = id;
            return obj;
        }

        private static Color ReadColor(JsonNode? node, Color fallback) => node is null ? fallback : ColorTranslator.FromHtml((string)node!);
    }
}
