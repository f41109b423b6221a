// Part of the Revit API stand-in (RevitAPI), not of Revit's API: reads the stand-in's document files.
// A document file is JSON:
// {
//   "title": "Office", "path": "C:/Projects/Office.rvt", "units": "Imperial" | "Metric",
//   "isWorkshared": false, "isModelInCloud": false, "isFamilyDocument": false,
//   "elements": [
//     { "id": 10, "class": "Level", "name": "Level 1", "category": "OST_Levels", "properties": { "Elevation": 0.0 } },
//     { "id": 100, "class": "Wall", "name": "Generic 200", "category": "OST_Walls", "typeId": 20, "levelId": 10,
//       "uniqueId": "optional", "ownerViewId": 5, "hostId": 7,
//       "parameters": { "ALL_MODEL_MARK": "W1", "Comments": "text", "WALL_USER_HEIGHT_PARAM": 10.0, "Count": 3,
//                       "WALL_BASE_CONSTRAINT": { "elementId": 10 }, "Area": { "double": 12.5, "readOnly": true } },
//       "location": { "curve": [[0,0,0],[20,0,0]] } or { "point": [0,0,0], "rotation": 0.0 },
//       "boundingBox": { "min": [0,-0.3,0], "max": [20,0.3,10] },   (optional: else the box around "geometry")
//       "geometry": [ { "box": { "min": [0,-0.3,0], "max": [20,0.3,10] }, "material": 300 } ],   (see StandIn/GeometryFile.cs)
//       "transform": { "origin": [0,0,0], "basisX": [1,0,0], "basisY": [0,1,0], "basisZ": [0,0,1] },
//       "properties": { "<member name>": value, ... } } ] }
// "class" is the simple name of an element class of this assembly (Wall, FamilyInstance, View3D, Room...).
// Parameter keys that name a BuiltInParameter are built-in parameters; others are named parameters. A string is a
// String value, a number with a fraction or exponent a Double, a whole number an Integer, {"elementId": n} an ElementId.
// "properties" hold the values a class exposes beyond parameters, by member name (e.g. Elevation, SheetNumber,
// ViewType, IsTemplate, ViewDirection [x,y,z], Outline [minU,minV,maxU,maxV], SectionBox {min,max},
// SheetId/ViewId/SuperComponentId/FamilyId ids, HiddenCategoryIds [ids], Color [r,g,b], LinkDocument "other.json",
// a stairs landing's Footprint [[x,y,z], ...]).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.StandIn
{
    public static class DocumentFile
    {
        internal static readonly JsonSerializerOptions JsonOptions = new() { Converters = { new JsonStringEnumConverter() } };

        private static readonly Dictionary<string, Type> ElementClasses = typeof(Element).Assembly.GetTypes()
            .Where(t => typeof(Element).IsAssignableFrom(t) && !t.IsAbstract)
            .ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<RevitLinkInstance, Document?> LinkDocuments = new();

        internal static Document CreateEmpty(Application application, string title)
        {
            var document = new Document(application, title, string.Empty);
            AddCategories(document);
            AddProjectInformation(document);
            return document;
        }

        /// <summary>Every project has its project information element; a file that lists none gets an empty one.</summary>
        private static void AddProjectInformation(Document document)
        {
            if (document.IsFamilyDocument || document.Elements.OfType<ProjectInfo>().Any())
            {
                return;
            }

            var info = new ProjectInfo { Id = new ElementId(document.NewId()) };
            info.UniqueId = $"{document.CreationGUID}-{info.Id.Value:x8}";
            info.SetNameSilently("Project Information");
            info.Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_ProjectInformation);
            document.Load(info);
        }

        internal static Document Load(Application application, string path)
        {
            using var json = JsonDocument.Parse(File.ReadAllText(path));
            var root = json.RootElement;
            var document = new Document(application, Text(root, "title") ?? Path.GetFileNameWithoutExtension(path), Text(root, "path") ?? Path.GetFullPath(path))
            {
                IsWorkshared = Flag(root, "isWorkshared"),
                IsModelInCloud = Flag(root, "isModelInCloud"),
                IsFamilyDocument = Flag(root, "isFamilyDocument"),
            };
            document.UnitSystem = Text(root, "units") is { } units ? Enum.Parse<UnitSystem>(units, true) : UnitSystem.Imperial;
            document.Units = new Units(document.UnitSystem);
            document.SourceFile = Path.GetFullPath(path);
            AddCategories(document);
            if (root.TryGetProperty("elements", out var elements))
            {
                foreach (var item in elements.EnumerateArray())
                {
                    document.Load(ReadElement(document, item));
                }
            }

            AddProjectInformation(document);
            return document;
        }

        /// <summary>Writes a document in the format above (what SaveAs and Save store).</summary>
        internal static void Save(Document document, string path)
        {
            static JsonArray Xyz(XYZ p) => new(p.X, p.Y, p.Z);
            var elements = new JsonArray();
            foreach (var element in document.Elements)
            {
                var item = new JsonObject { ["id"] = element.Id.Value, ["class"] = element.GetType().Name, ["name"] = element.Name, ["uniqueId"] = element.UniqueId };
                if (element.Category != null)
                {
                    item["category"] = element.Category.BuiltInCategory.ToString();
                }

                foreach (var (key, id) in new[] { ("typeId", element.TypeId), ("levelId", element.LevelId), ("ownerViewId", element.OwnerViewId) })
                {
                    if (id != ElementId.InvalidElementId)
                    {
                        item[key] = id.Value;
                    }
                }

                var parameters = new JsonObject();
                foreach (var parameter in element.GetOrderedParameters())
                {
                    parameters[parameter.Definition.Name] = parameter.StorageType switch
                    {
                        StorageType.Double => new JsonObject { ["double"] = parameter.HasValue ? parameter.AsDouble() : null, ["readOnly"] = parameter.IsReadOnly },
                        StorageType.Integer => new JsonObject { ["integer"] = parameter.HasValue ? parameter.AsInteger() : null, ["readOnly"] = parameter.IsReadOnly },
                        StorageType.ElementId => new JsonObject { ["elementId"] = parameter.AsElementId().Value, ["readOnly"] = parameter.IsReadOnly },
                        _ => new JsonObject { ["string"] = parameter.AsString(), ["readOnly"] = parameter.IsReadOnly },
                    };
                }

                item["parameters"] = parameters;
                item["location"] = element.Location switch
                {
                    LocationPoint point => new JsonObject { ["point"] = Xyz(point.Point), ["rotation"] = point.Rotation },
                    LocationCurve { Curve: Line line } => new JsonObject { ["curve"] = new JsonArray(Xyz(line.GetEndPoint(0)), Xyz(line.GetEndPoint(1))) },
                    LocationCurve { Curve: Arc arc } => new JsonObject { ["arc"] = new JsonArray(Xyz(arc.GetEndPoint(0)), Xyz(arc.GetEndPoint(1)), Xyz(arc.Evaluate(0.5, true))) },
                    _ => null,
                };
                if (element.BoundingBox is { } box)
                {
                    item["boundingBox"] = new JsonObject { ["min"] = Xyz(box.Min), ["max"] = Xyz(box.Max) };
                }

                var properties = new JsonObject();
                foreach (var (key, value) in element.Properties)
                {
                    if (key == "Transform")
                    {
                        item["transform"] = JsonNode.Parse(value.GetRawText());
                    }
                    else if (key == "HostId")
                    {
                        item["hostId"] = JsonNode.Parse(value.GetRawText());
                    }
                    else
                    {
                        properties[key] = JsonNode.Parse(value.GetRawText());
                    }
                }

                item["properties"] = properties;
                elements.Add(item);
            }

            var root = new JsonObject
            {
                ["title"] = Path.GetFileNameWithoutExtension(path), ["path"] = Path.GetFullPath(path), ["units"] = document.UnitSystem.ToString(),
                ["isWorkshared"] = document.IsWorkshared, ["isModelInCloud"] = document.IsModelInCloud, ["isFamilyDocument"] = document.IsFamilyDocument,
                ["elements"] = elements,
            };
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        private static void AddCategories(Document document)
        {
            // Registers a category for every BuiltInCategory value except INVALID. A real Revit
            // document's category collection holds only the categories that document defines, and
            // many BuiltInCategory values have no category there.
            foreach (var category in Enum.GetValues<BuiltInCategory>().Where(c => c != BuiltInCategory.INVALID))
            {
                document.Settings.Categories.Add(category);
            }
        }

        private static Element ReadElement(Document document, JsonElement item)
        {
            var className = Text(item, "class") ?? throw new InvalidDataException("An element has no \"class\".");
            if (!ElementClasses.TryGetValue(className, out var type))
            {
                throw new InvalidDataException($"Unknown element class \"{className}\".");
            }

            var element = (Element)Activator.CreateInstance(type, nonPublic: true)!;
            element.Document = document;
            element.Id = new ElementId(item.GetProperty("id").GetInt64());
            element.UniqueId = Text(item, "uniqueId") ?? $"{document.CreationGUID}-{element.Id.Value:x8}";
            element.SetNameSilently(Text(item, "name") ?? string.Empty);
            if (Text(item, "versionGuid") is { } version)
            {
                element.VersionGuid = Guid.Parse(version);
            }

            if (Text(item, "category") is { } category)
            {
                element.Category = document.Settings.Categories.get_Item(Enum.Parse<BuiltInCategory>(category));
            }

            element.TypeId = Id(item, "typeId");
            element.LevelId = Id(item, "levelId");
            element.OwnerViewId = Id(item, "ownerViewId");
            if (item.TryGetProperty("hostId", out var host))
            {
                element.Properties["HostId"] = host.Clone();
            }

            if (item.TryGetProperty("properties", out var properties))
            {
                foreach (var property in properties.EnumerateObject())
                {
                    element.Properties[property.Name] = property.Value.Clone();
                }
            }

            if (item.TryGetProperty("transform", out var transform))
            {
                element.Properties["Transform"] = transform.Clone();
            }

            if (item.TryGetProperty("geometry", out var geometry))
            {
                element.Properties["Geometry"] = geometry.Clone();
            }

            if (item.TryGetProperty("boundingBox", out var box))
            {
                element.BoundingBox = ReadBox(box);
            }

            if (item.TryGetProperty("location", out var location))
            {
                element.Location = location.TryGetProperty("point", out var point)
                    ? new LocationPoint(ReadXyz(point), location.TryGetProperty("rotation", out var rotation) ? rotation.GetDouble() : 0)
                    : new LocationCurve(ReadCurve(location));
            }

            if (item.TryGetProperty("parameters", out var parameters))
            {
                foreach (var parameter in parameters.EnumerateObject())
                {
                    element.AddParameter(ReadParameter(parameter.Name, parameter.Value));
                }
            }

            return element;
        }

        private static Parameter ReadParameter(string name, JsonElement value)
        {
            var builtIn = Enum.TryParse<BuiltInParameter>(name, out var bip) ? bip : BuiltInParameter.INVALID;
            var readOnly = value.ValueKind == JsonValueKind.Object && value.TryGetProperty("readOnly", out var ro) && ro.GetBoolean();
            if (value.ValueKind == JsonValueKind.Object)
            {
                if (value.TryGetProperty("elementId", out var id))
                {
                    return new Parameter(name, builtIn, StorageType.ElementId, new ElementId(id.GetInt64()), readOnly);
                }

                if (value.TryGetProperty("double", out var d))
                {
                    return new Parameter(name, builtIn, StorageType.Double, d.ValueKind == JsonValueKind.Null ? null : d.GetDouble(), readOnly);
                }

                if (value.TryGetProperty("integer", out var i))
                {
                    return new Parameter(name, builtIn, StorageType.Integer, i.ValueKind == JsonValueKind.Null ? null : i.GetInt32(), readOnly);
                }

                if (value.TryGetProperty("string", out var s))
                {
                    return new Parameter(name, builtIn, StorageType.String, s.GetString(), readOnly);
                }

                throw new InvalidDataException($"Parameter \"{name}\" needs elementId, double, integer or string.");
            }

            return value.ValueKind switch
            {
                JsonValueKind.String => new Parameter(name, builtIn, StorageType.String, value.GetString(), false),
                JsonValueKind.Number when value.GetRawText().IndexOfAny(new[] { '.', 'e', 'E' }) >= 0 => new Parameter(name, builtIn, StorageType.Double, value.GetDouble(), false),
                JsonValueKind.Number => new Parameter(name, builtIn, StorageType.Integer, value.GetInt32(), false),
                JsonValueKind.True or JsonValueKind.False => new Parameter(name, builtIn, StorageType.Integer, value.GetBoolean() ? 1 : 0, false),
                _ => new Parameter(name, builtIn, StorageType.String, null, false),
            };
        }

        private static Curve ReadCurve(JsonElement location)
        {
            if (location.TryGetProperty("curve", out var line))
            {
                var points = line.EnumerateArray().Select(ReadXyz).ToList();
                return Line.CreateBound(points[0], points[1]);
            }

            if (location.TryGetProperty("arc", out var arc))
            {
                var points = arc.EnumerateArray().Select(ReadXyz).ToList();
                return Arc.Create(points[0], points[1], points[2]);
            }

            throw new InvalidDataException("A location needs \"point\", \"curve\" [start, end] or \"arc\" [start, end, pointOnArc].");
        }

        internal static XYZ ReadXyz(JsonElement value)
        {
            var c = value.EnumerateArray().Select(v => v.GetDouble()).ToArray();
            return new XYZ(c[0], c[1], c[2]);
        }

        private static BoundingBoxXYZ ReadBox(JsonElement value) => new() { Min = ReadXyz(value.GetProperty("min")), Max = ReadXyz(value.GetProperty("max")) };

        internal static BoundingBoxXYZ? ReadBox(Element element, string key) =>
            element.Properties.TryGetValue(key, out var value) ? ReadBox(value) : null;

        internal static Transform? ReadTransform(Element element)
        {
            if (!element.Properties.TryGetValue("Transform", out var value))
            {
                return null;
            }

            var transform = Transform.Identity;
            transform.Origin = value.TryGetProperty("origin", out var o) ? ReadXyz(o) : XYZ.Zero;
            transform.BasisX = value.TryGetProperty("basisX", out var x) ? ReadXyz(x) : XYZ.BasisX;
            transform.BasisY = value.TryGetProperty("basisY", out var y) ? ReadXyz(y) : XYZ.BasisY;
            transform.BasisZ = value.TryGetProperty("basisZ", out var z) ? ReadXyz(z) : XYZ.BasisZ;
            return transform;
        }

        internal static Curve? ReadCurve(CurveElement element) => (element.Location as LocationCurve)?.Curve;

        internal static Color? ReadColor(Element element) =>
            element.Properties.TryGetValue("Color", out var value) && value.GetArrayLength() == 3
                ? new Color(value[0].GetByte(), value[1].GetByte(), value[2].GetByte())
                : null;

        internal static BoundingBoxUV? ReadOutline(View view) =>
            view.Properties.TryGetValue("Outline", out var value) && value.GetArrayLength() == 4
                ? new BoundingBoxUV(value[0].GetDouble(), value[1].GetDouble(), value[2].GetDouble(), value[3].GetDouble())
                : null;

        /// <summary>A link instance's document: the file its "LinkDocument" property names, beside its own file.</summary>
        internal static Document? GetLinkDocument(RevitLinkInstance instance)
        {
            // Revit's RevitLinkInstance.GetLinkDocument returns the linked document Revit has
            // already loaded, or null when the link is unloaded. Here the document is read on the
            // first request from the JSON file named by the instance's LinkDocument property,
            // resolved against the folder of the host's source file. That result is kept for the
            // instance, including null when the property is absent, and the lock guards the shared
            // cache.
            lock (LinkDocuments)
            {
                if (!LinkDocuments.TryGetValue(instance, out var linked))
                {
                    var name = instance.Property<string?>("LinkDocument", null);
                    var baseDirectory = Path.GetDirectoryName(instance.Document.SourceFile) ?? ".";
                    linked = name == null ? null : Load(instance.Document.Application, Path.Combine(baseDirectory, name));
                    LinkDocuments[instance] = linked;
                }

                return linked;
            }
        }

        private static string? Text(JsonElement item, string name) =>
            item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        private static bool Flag(JsonElement item, string name) =>
            item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

        private static ElementId Id(JsonElement item, string name) =>
            item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? new ElementId(value.GetInt64()) : ElementId.InvalidElementId;
    }

    internal static class CategoryNames
    {
        /// <summary>"OST_GenericModel" → "Generic Model".</summary>
        internal static string Of(BuiltInCategory category)
        {
            // Derives the display name from the enum name by dropping the OST_ prefix, starting a
            // new word at each capital that follows a non-capital, and turning underscores into
            // spaces. Revit takes category names from its own localized data instead, so they can
            // differ; for example, English Revit names the generic model category Generic Models.
            var name = category.ToString();
            name = name.StartsWith("OST_", StringComparison.Ordinal) ? name[4..] : name;
            var text = new System.Text.StringBuilder();
            for (var i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]))
                {
                    text.Append(' ');
                }

                text.Append(name[i] == '_' ? ' ' : name[i]);
            }

            return text.ToString();
        }
    }
}
