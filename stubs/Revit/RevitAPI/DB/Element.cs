// Stand-in for Revit's API (RevitAPI): elements, ids, categories and parameters of an in-memory document.
// Written from the add-in's calls only. Elements come from a document file (see StandIn/DocumentFile.cs);
// values a class exposes beyond its parameters are read from the element's "properties" in that file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Elements carry values read from the document file's properties through Property, PropertyId,
    /// PropertyXyz and PropertyIds, plus a list of parameters. Each write to the name, a parameter
    /// or an entity of an element already in a document goes through Document.RecordChange, so it
    /// joins the open transaction's undo journal. An element not yet stored is changed directly.
    /// Each built-in category is created once and found by its numeric value.
    /// </summary>
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(long id)
        {
            Value = id;
        }

        public ElementId(BuiltInCategory category) : this((long)category)
        {
        }

        public ElementId(BuiltInParameter parameterId) : this((long)parameterId)
        {
        }

        public static ElementId InvalidElementId { get; } = new ElementId(-1);

        public long Value { get; }

        public bool Equals(ElementId? other) => other is not null && other.Value == Value;
        public override bool Equals(object? obj) => obj is ElementId other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId? other) => other is null ? 1 : Value.CompareTo(other.Value);
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId? left, ElementId? right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(ElementId? left, ElementId? right) => !(left == right);
    }

    public class Element : IDisposable
    {
        private readonly List<Parameter> parameters = new();
        private readonly Dictionary<Guid, Entity> entities = new();
        internal Dictionary<string, JsonElement> Properties { get; } = new(StringComparer.OrdinalIgnoreCase);

        protected Element()
        {
        }

        public Document Document { get; internal set; } = null!;
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = string.Empty;
        public Guid VersionGuid { get; internal set; } = Guid.NewGuid();
        public Category? Category { get; internal set; }
        public Location? Location { get; internal set; }
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
        public DesignOption? DesignOption => Document?.GetElement(PropertyId("DesignOptionId")) as DesignOption;
        public bool IsValidObject => Document != null && Document.IsValidObject && Document.Contains(this);
        internal ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        internal BoundingBoxXYZ? BoundingBox { get; set; }

        private string name = string.Empty;

        public virtual string Name
        {
            get => name;
            set
            {
                if (Document == null)
                {
                    name = value;
                    return;
                }

                Document.RecordChange(this, () => name = value, () => name, old => name = old);
            }
        }

        internal void SetNameSilently(string value) => name = value;

        public ParameterSet Parameters => new ParameterSet(parameters);

        /// <summary>
        /// Returns every parameter in the order AddParameter received them, whereas Revit lists
        /// only the visible parameters, in the order it shows them.
        /// </summary>
        public IList<Parameter> GetOrderedParameters() => parameters.ToList();

        public Parameter? get_Parameter(BuiltInParameter parameterId) =>
            parameterId == BuiltInParameter.INVALID ? null : parameters.FirstOrDefault(p => p.BuiltInParameter == parameterId);

        public ElementId GetTypeId() => TypeId;

        /// <summary>Hidden in a view when the view lists the element in its "HiddenElementIds".</summary>
        public bool IsHidden(View view) => view.PropertyIds("HiddenElementIds").Contains(Id);

        /// <summary>The box the document file gives, else the box around the element's geometry (null without either).</summary>
        public BoundingBoxXYZ? get_BoundingBox(View? view) => BoundingBox ?? new GeometryElement(GeometryObjects()).GetBoundingBox();

        /// <summary>The element's geometry from the document file ("geometry"); see StandIn/GeometryFile.cs.</summary>
        public GeometryElement get_Geometry(Options options) => new GeometryElement(GeometryObjects());

        /// <summary>
        /// The options passed to get_Geometry and the view passed to get_BoundingBox never reach
        /// this, so detail level and view have no effect, unlike Revit, where geometry and box can
        /// depend on them.
        /// </summary>
        internal virtual IEnumerable<GeometryObject> GeometryObjects() => StandIn.GeometryFile.Read(this);

        /// <summary>
        /// Only elements whose HostId property, type or owner view is this element count, whereas
        /// Revit can report other dependents as well, such as an element's sketch.
        /// </summary>
        public IList<ElementId> GetDependentElements(ElementFilter? filter) =>
            Document.Elements
                .Where(e => e != this && (e.OwnerHostId == Id || e.TypeId == Id || e.OwnerViewId == Id))
                .Where(e => filter == null || filter.PassesFilter(e))
                .Select(e => e.Id)
                .ToList();

        internal ElementId OwnerHostId => PropertyId("HostId");

        public Entity GetEntity(Schema schema) =>
            entities.TryGetValue(schema.GUID, out var entity) ? new Entity(entity) : new Entity();

        public void SetEntity(Entity entity)
        {
            if (!entity.IsValid())
            {
                throw new Exceptions.ArgumentException("The entity is not valid.");
            }

            var copy = new Entity(entity);
            Document.RecordChange(this, () => entities[entity.SchemaGUID] = copy, () => entities.TryGetValue(entity.SchemaGUID, out var old) ? old : null,
                old => { if (old == null) entities.Remove(entity.SchemaGUID); else entities[entity.SchemaGUID] = old; });
        }

        public bool DeleteEntity(Schema schema)
        {
            if (!entities.ContainsKey(schema.GUID))
            {
                return false;
            }

            Document.RecordChange(this, () => entities.Remove(schema.GUID), () => entities[schema.GUID], old => entities[schema.GUID] = old);
            return true;
        }

        public void Dispose()
        {
        }

        internal void AddParameter(Parameter parameter)
        {
            parameter.Element = this;
            parameters.Add(parameter);
        }

        internal T Property<T>(string key, T fallback)
        {
            if (!Properties.TryGetValue(key, out var value) || value.ValueKind == JsonValueKind.Null)
            {
                return fallback;
            }

            if (typeof(T).IsEnum)
            {
                return value.ValueKind == JsonValueKind.String ? (T)Enum.Parse(typeof(T), value.GetString()!) : (T)Enum.ToObject(typeof(T), value.GetInt32());
            }

            return value.Deserialize<T>(StandIn.DocumentFile.JsonOptions) ?? fallback;
        }

        internal ElementId PropertyId(string key) =>
            Properties.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.Number ? new ElementId(value.GetInt64()) : ElementId.InvalidElementId;

        internal XYZ? PropertyXyz(string key) =>
            Properties.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.Array ? StandIn.DocumentFile.ReadXyz(value) : null;

        internal IEnumerable<ElementId> PropertyIds(string key) =>
            Properties.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.Array
                ? value.EnumerateArray().Select(v => new ElementId(v.GetInt64())).ToList()
                : Enumerable.Empty<ElementId>();

        public override string ToString() => $"{GetType().Name} {Id} {Name}";
    }

    public class ElementType : Element
    {
        public virtual string FamilyName => Property("FamilyName", string.Empty);
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> parameters;

        internal ParameterSet(IEnumerable<Parameter> parameters)
        {
            this.parameters = parameters.ToList();
        }

        public IEnumerator<Parameter> GetEnumerator() => parameters.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum StorageType
    {
        None = 0,
        Integer = 1,
        Double = 2,
        String = 3,
        ElementId = 4,
    }

    public class Definition
    {
        internal Definition(string name, ForgeTypeId dataType)
        {
            Name = name;
            DataType = dataType;
        }

        public string Name { get; }
        internal ForgeTypeId DataType { get; }
        public ForgeTypeId GetDataType() => DataType;
        /// <summary>
        /// Always returns a fixed id rather than the parameter's group as in Revit.
        /// </summary>
        public ForgeTypeId GetGroupTypeId() => new ForgeTypeId(string.Empty);
    }

    /// <summary>A parameter keeps one value of its storage type; setting it needs an open transaction.</summary>
    public class Parameter
    {
        private object? value;

        internal Parameter(string name, BuiltInParameter builtInParameter, StorageType storageType, object? value, bool isReadOnly)
        {
            BuiltInParameter = builtInParameter;
            StorageType = storageType;
            this.value = value;
            IsReadOnly = isReadOnly;
            // Every double-valued parameter gets the length spec, whereas in Revit areas, angles,
            // volumes and other measures each have their own data type.
            Definition = new Definition(name, storageType == StorageType.Double ? SpecTypeId.Length : new ForgeTypeId(string.Empty));
            Id = builtInParameter != BuiltInParameter.INVALID ? new ElementId(builtInParameter) : new ElementId(Math.Abs((long)name.GetHashCode()) + 1);
        }

        public Element Element { get; internal set; } = null!;
        public Definition Definition { get; }
        public ElementId Id { get; }
        internal BuiltInParameter BuiltInParameter { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }
        public bool HasValue => value != null;

        public double AsDouble() => value is double d ? d : value is int i ? i : 0.0;
        public int AsInteger() => value is int i ? i : 0;
        public string? AsString() => StorageType == StorageType.String ? value as string : null;
        public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;

        /// <summary>
        /// Numbers come out as raw invariant-culture values, not formatted with the document's
        /// units as in Revit. An element id gives the referenced element's name, or the id itself
        /// when no such element exists.
        /// </summary>
        public string? AsValueString() => value switch
        {
            null => null,
            double d => d.ToString(CultureInfo.InvariantCulture),
            int i => i.ToString(CultureInfo.InvariantCulture),
            ElementId id => Element?.Document?.GetElement(id)?.Name ?? id.ToString(),
            _ => value.ToString(),
        };

        /// <summary>
        /// Built from the display name, so it is not the parameter identifier Revit returns.
        /// </summary>
        public ForgeTypeId GetTypeId() => new ForgeTypeId(Definition.Name);

        public bool Set(double newValue) => SetValue(StorageType.Double, newValue);
        public bool Set(int newValue) => SetValue(StorageType.Integer, newValue);
        public bool Set(string newValue) => SetValue(StorageType.String, newValue);
        public bool Set(ElementId newValue) => SetValue(StorageType.ElementId, newValue);

        public bool ClearValue() => SetValue(StorageType, null);

        private bool SetValue(StorageType type, object? newValue)
        {
            if (IsReadOnly)
            {
                throw new Exceptions.InvalidOperationException($"The parameter {Definition.Name} is read-only.");
            }

            if (type != StorageType && !(StorageType == StorageType.Double && type == StorageType.Integer))
            {
                return false;
            }

            object? stored = StorageType == StorageType.Double && newValue is int i ? (double)i : newValue;
            Element.Document.RecordChange(Element, () => value = stored, () => value, old => value = old);
            return true;
        }
    }

    public class Category
    {
        private readonly Dictionary<string, Category> subCategories = new();

        internal Category(long id, string name, BuiltInCategory builtInCategory, Category? parent)
        {
            Id = new ElementId(id);
            Name = name;
            BuiltInCategory = builtInCategory;
            Parent = parent;
            parent?.subCategories.Add(name, this);
        }

        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public Category? Parent { get; }
        public CategoryNameMap SubCategories => new CategoryNameMap(subCategories.Values);

        /// <summary>Categories are visible in every view unless the view hides them.</summary>
        public bool get_Visible(View view) => !view.GetCategoryHidden(Id);

        public static Category? GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories.get_Item(categoryId);

        public static Category? GetCategory(Document document, ElementId categoryId) => document.Settings.Categories.Find(categoryId);
    }

    public class CategoryNameMap : IEnumerable<Category>
    {
        private readonly List<Category> categories;

        internal CategoryNameMap(IEnumerable<Category> categories)
        {
            this.categories = categories.ToList();
        }

        public int Size => categories.Count;
        public IEnumerator<Category> GetEnumerator() => categories.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Categories : IEnumerable<Category>
    {
        private readonly Dictionary<long, Category> byId = new();

        internal Category Add(BuiltInCategory builtInCategory)
        {
            if (!byId.TryGetValue((long)builtInCategory, out var category))
            {
                category = new Category((long)builtInCategory, StandIn.CategoryNames.Of(builtInCategory), builtInCategory, null);
                byId.Add(category.Id.Value, category);
            }

            return category;
        }

        public Category? get_Item(BuiltInCategory categoryId) => byId.TryGetValue((long)categoryId, out var category) ? category : null;

        internal Category? Find(ElementId id) => byId.TryGetValue(id.Value, out var category) ? category : null;

        public IEnumerator<Category> GetEnumerator() => byId.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Settings
    {
        internal Settings()
        {
        }

        public Categories Categories { get; } = new();
    }

    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> categories = new();

        public IEnumerator<Category> GetEnumerator() => categories.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId)
        {
            TypeId = typeId;
        }

        public string TypeId { get; }
        public bool Equals(ForgeTypeId? other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object? obj) => obj is ForgeTypeId other && Equals(other);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId? left, ForgeTypeId? right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(ForgeTypeId? left, ForgeTypeId? right) => !(left == right);
        public override string ToString() => TypeId;
    }

    public abstract class Location
    {
    }

    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ point, double rotation)
        {
            Point = point;
            Rotation = rotation;
        }

        public XYZ Point { get; }
        public double Rotation { get; }
    }

    public class LocationCurve : Location
    {
        internal LocationCurve(Curve curve)
        {
            Curve = curve;
        }

        public Curve Curve { get; }

        /// <summary>Joins are not modelled by the stand-in.</summary>
        public ElementArray get_ElementsAtJoin(int end) => new ElementArray();
    }

    public class ElementArray : IEnumerable<Element>
    {
        private readonly List<Element> elements = new();

        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Options
    {
        public ViewDetailLevel DetailLevel { get; set; }
        public View? View { get; set; }
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Offers no way to add elements, so an instance is always empty, whereas Revit's ElementSet
    /// can be filled with Insert.
    /// </summary>
    public class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> elements = new();

        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
