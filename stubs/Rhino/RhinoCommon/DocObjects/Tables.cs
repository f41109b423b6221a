// Stand-in for RhinoCommon's document tables (Rhino.DocObjects.Tables: ObjectTable, LayerTable, MaterialTable,
// InstanceDefinitionTable) over in-memory lists; adding, changing and removing raise the document events.
using Rhino.Display;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public partial class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc doc;
        private readonly List<RhinoObject> all = [];

        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

        /// <summary>Model objects (not deleted, not block definition geometry).</summary>
        private IEnumerable<RhinoObject> Live => all.Where(o => !o.IsDeleted && !o.IsInstanceDefinitionGeometry);

        public BoundingBox BoundingBox
        {
            get
            {
                var box = BoundingBox.Empty;
                foreach (var obj in Live) box.Union(obj.GetWorldBoundingBox());
                return box;
            }
        }

        /// <summary>Adds a plug-in object (e.g. a CustomPointObject); raises AddRhinoObject.</summary>
        public bool AddRhinoObject(RhinoObject rhinoObject)
        {
            if (rhinoObject.Document is not null) return false;
            Attach(rhinoObject, definitionGeometry: false);
            RhinoDoc.RaiseAdd(rhinoObject);
            return true;
        }

        public Guid Add(GeometryBase geometry, ObjectAttributes? attributes)
        {
            if (geometry is null) return Guid.Empty;
            var obj = Create(geometry.Duplicate(), attributes?.Duplicate() ?? new ObjectAttributes());
            Attach(obj, definitionGeometry: false);
            RhinoDoc.RaiseAdd(obj);
            return obj.Id;
        }

        public Guid AddMesh(Mesh mesh, ObjectAttributes? attributes = null) => Add(mesh, attributes);
        public Guid AddBrep(Brep brep, ObjectAttributes? attributes = null) => Add(brep, attributes);

        /// <summary>Places a block definition; Guid.Empty when the index names no definition.</summary>
        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes? attributes = null)
        {
            var definition = doc.InstanceDefinitions[instanceDefinitionIndex];
            if (definition is null || definition.IsDeleted) return Guid.Empty;
            return Add(new InstanceReferenceGeometry(definition.Id, instanceXform), attributes);
        }

        internal static RhinoObject Create(GeometryBase geometry, ObjectAttributes attributes) => geometry is InstanceReferenceGeometry reference
            ? new InstanceObject(reference, attributes)
            : new RhinoObject(geometry, attributes);

        internal void Attach(RhinoObject obj, bool definitionGeometry)
        {
            obj.Document = doc;
            obj.IsInstanceDefinitionGeometry = definitionGeometry;
            obj.IsDeleted = false;
            all.Add(obj);
            if (!definitionGeometry) doc.Modified = true;
            obj.AddedToDocument(doc);
        }

        internal void Detach(RhinoObject obj) => all.Remove(obj);

        public RhinoObject? FindId(Guid id) => all.LastOrDefault(o => o.Id == id && !o.IsDeleted);
        public RhinoObject? Find(Guid id) => FindId(id);
        public RhinoObject[] FindByLayer(Layer layer) => Live.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();

        /// <summary>
        /// Objects of the given type whose projection into the viewport lies in the window between the two client
        /// points: wholly (inside) or in part (crossing, when inside is false).
        /// </summary>
        public RhinoObject[] FindByWindowRegion(RhinoViewport viewport, Point2d screen1, Point2d screen2, bool inside, ObjectType filter)
        {
            double minX = Math.Min(screen1.X, screen2.X), maxX = Math.Max(screen1.X, screen2.X);
            double minY = Math.Min(screen1.Y, screen2.Y), maxY = Math.Max(screen1.Y, screen2.Y);
            bool InWindow(Point3d p) { var c = viewport.WorldToClient(p); return c.X >= minX && c.X <= maxX && c.Y >= minY && c.Y <= maxY; }
            return Live.Where(o => !o.IsHidden && (o.ObjectType & filter) != 0)
                .Where(o =>
                {
                    var corners = o.GetWorldBoundingBox().GetCorners();
                    return corners.Length > 0 && (inside ? corners.All(InWindow) : corners.Any(InWindow));
                })
                .ToArray();
        }

        public bool Delete(RhinoObject obj) => Delete(obj, true, false);

        /// <summary>
        /// The quiet argument is ignored here and no message is ever printed. In RhinoCommon, false
        /// lets the delete report why it failed.
        /// </summary>
        public bool Delete(RhinoObject obj, bool quiet, bool ignoreModes)
        {
            if (obj is null || obj.Document != doc || obj.IsDeleted || (!ignoreModes && obj.IsLocked)) return false;
            obj.Select(false);
            obj.IsDeleted = true;
            obj.DeletedFromDocument(doc);
            doc.Modified = true;
            RhinoDoc.RaiseDelete(obj);
            return true;
        }

        /// <summary>Removes the object for good (no undo); raises PurgeRhinoObject.</summary>
        public bool Purge(RhinoObject obj)
        {
            if (obj is null || obj.Document != doc || !all.Contains(obj)) return false;
            RhinoDoc.RaisePurge(obj);
            all.Remove(obj);
            doc.Modified = true;
            return true;
        }

        /// <summary>Gives the object new geometry under the same id: raises ReplaceRhinoObject, then Delete (old) and Add (new).</summary>
        public bool Replace(Guid objectId, GeometryBase geometry)
        {
            var old = FindId(objectId);
            if (old is null || geometry is null) return false;
            var replacement = old is CustomPointObject && geometry is Point
                ? CloneCustom(old, geometry)
                : Create(geometry.Duplicate(), old.Attributes.Duplicate());
            replacement.Id = old.Id;
            RhinoDoc.RaiseReplace(doc, old);
            old.Select(false);
            old.IsDeleted = true;
            all.Remove(old);
            RhinoDoc.RaiseDelete(old);
            Attach(replacement, old.IsInstanceDefinitionGeometry);
            RhinoDoc.RaiseAdd(replacement);
            return true;
        }

        private static RhinoObject CloneCustom(RhinoObject old, GeometryBase geometry)
        {
            var clone = (RhinoObject)Activator.CreateInstance(old.GetType(), nonPublic: true)!;
            foreach (var property in old.GetType().GetProperties().Where(p => p.CanWrite && p.DeclaringType != typeof(RhinoObject) && p.DeclaringType != typeof(ModelComponent) && p.GetIndexParameters().Length == 0))
            {
                property.SetValue(clone, property.GetValue(old));
            }
            clone.Geometry = geometry.Duplicate();
            clone.Attributes = old.Attributes.Duplicate();
            return clone;
        }

        /// <summary>Moves the object (raising BeforeTransformObjects); returns its id, or Guid.Empty on failure.</summary>
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            var obj = FindId(objectId);
            if (obj is null) return Guid.Empty;
            RhinoDoc.RaiseBeforeTransform(doc, [obj]);
            var geometry = obj.Geometry.Duplicate();
            geometry.Transform(xform);
            if (deleteOriginal) return Replace(objectId, geometry) ? objectId : Guid.Empty;
            return Add(geometry, obj.Attributes);
        }

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj is null || obj.Document != doc) return false;
            var oldAttributes = obj.Attributes.Duplicate();
            obj.Attributes = newAttributes.Duplicate();
            if (obj.IsHidden) obj.ClearSelection();
            doc.Modified = true;
            RhinoDoc.RaiseModifyAttributes(obj, oldAttributes, obj.Attributes);
            return true;
        }

        /// <summary>
        /// The ignoreLayerMode argument is ignored here. In RhinoCommon, true shows or hides the
        /// object even when its layer mode would block that.
        /// </summary>
        public bool Show(Guid objectId, bool ignoreLayerMode) => SetVisible(objectId, true);
        public bool Hide(Guid objectId, bool ignoreLayerMode) => SetVisible(objectId, false);

        private bool SetVisible(Guid objectId, bool visible)
        {
            var obj = FindId(objectId);
            if (obj is null) return false;
            var attributes = obj.Attributes.Duplicate();
            attributes.Visible = visible;
            if (!visible && attributes.Mode == ObjectMode.Hidden) attributes.Mode = ObjectMode.Normal;
            return ModifyAttributes(obj, attributes, true);
        }

        public bool Select(Guid objectId) => Select(objectId, true);
        public bool Select(Guid objectId, bool select) => FindId(objectId) is { } obj && obj.Select(select) >= (select ? 1 : 0);
        public int Select(IEnumerable<Guid> objectIds) => objectIds.Count(id => Select(id, true));
        public int Select(IEnumerable<ObjRef> objRefs, bool select) => objRefs.Count(r => Select(r.ObjectId, select));

        public int UnselectAll() => UnselectAll(false);

        public int UnselectAll(bool ignorePersistentSelections)
        {
            var selected = Live.Where(o => o.IsSelected(false) != 0).ToList();
            selected.ForEach(o => o.ClearSelection());
            if (selected.Count > 0) RhinoDoc.RaiseDeselectAll(doc);
            return selected.Count;
        }

        /// <summary>
        /// The includeLights and includeGrips arguments are ignored here, and every selected live
        /// object is returned. RhinoCommon uses them to decide whether lights and grips are
        /// included.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => Live.Where(o => o.IsSelected(false) != 0).ToList();

        public IEnumerator<RhinoObject> GetEnumerator() => Live.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class LayerTable : IEnumerable<Layer>
    {
        private readonly RhinoDoc doc;
        private readonly List<Layer> layers = [];

        internal LayerTable(RhinoDoc doc) { this.doc = doc; }

        public Layer this[int index] => layers[index];

        /// <summary>
        /// There is no name check, so a duplicate layer name is accepted. RhinoCommon's
        /// LayerTable.Add returns -1 when the name is already in use.
        /// </summary>
        public int Add(Layer layer)
        {
            layer.Index = layers.Count;
            layer.Document = doc;
            layers.Add(layer);
            RhinoDoc.RaiseLayerTable(doc, LayerTableEventType.Added, layer, null);
            return layer.Index;
        }

        public Layer? FindIndex(int index) => index >= 0 && index < layers.Count && !layers[index].IsDeleted ? layers[index] : null;
        public Layer? FindId(Guid id) => layers.FirstOrDefault(l => l.Id == id && !l.IsDeleted);

        public IEnumerator<Layer> GetEnumerator() => layers.Where(l => !l.IsDeleted).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MaterialTable : IEnumerable<Material>
    {
        private readonly RhinoDoc doc;
        private readonly List<Material> materials = [];

        internal MaterialTable(RhinoDoc doc) { this.doc = doc; }

        public int Add(Material material)
        {
            material.Index = materials.Count;
            materials.Add(material);
            RhinoDoc.RaiseMaterialTable(doc, MaterialTableEventType.Added, material.Index);
            return material.Index;
        }

        public Material? FindIndex(int index) => index >= 0 && index < materials.Count && !materials[index].IsDeleted ? materials[index] : null;

        public IEnumerator<Material> GetEnumerator() => materials.Where(m => !m.IsDeleted).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        private readonly RhinoDoc doc;
        private readonly List<InstanceDefinition> definitions = [];

        internal InstanceDefinitionTable(RhinoDoc doc) { this.doc = doc; }

        public InstanceDefinition? this[int index] => index >= 0 && index < definitions.Count ? definitions[index] : null;

        /// <summary>A new block definition from the geometry (placed relative to basePoint); -1 when the name is taken.</summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (Find(name) is not null) return -1;
            var definition = new InstanceDefinition { Name = name, Index = definitions.Count };
            SetGeometry(definition, basePoint, geometry, attributes);
            definitions.Add(definition);
            doc.Modified = true;
            RhinoDoc.RaiseInstanceDefinitionTable(doc, InstanceDefinitionTableEventType.Added, definition);
            return definition.Index;
        }

        private void SetGeometry(InstanceDefinition definition, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            var toOrigin = Transform.Translation(Point3d.Origin - basePoint);
            foreach (var old in definition.Objects) doc.Objects.Detach(old);
            definition.Objects.Clear();
            using var attributeList = attributes.GetEnumerator();
            foreach (var item in geometry)
            {
                var copy = item.Duplicate();
                copy.Transform(toOrigin);
                var objectAttributes = attributeList.MoveNext() ? attributeList.Current.Duplicate() : new ObjectAttributes();
                var obj = ObjectTable.Create(copy, objectAttributes);
                doc.Objects.Attach(obj, definitionGeometry: true);
                definition.Objects.Add(obj);
            }
        }

        /// <summary>Replaces the definition's objects; raises InstanceDefinitionTableEvent (Modified).</summary>
        public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
        {
            var definition = this[idefIndex];
            if (definition is null || definition.IsDeleted) return false;
            SetGeometry(definition, Point3d.Origin, newGeometry, newAttributes);
            doc.Modified = true;
            RhinoDoc.RaiseInstanceDefinitionTable(doc, InstanceDefinitionTableEventType.Modified, definition);
            return true;
        }

        public InstanceDefinition? Find(string instanceDefinitionName) =>
            definitions.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

        public InstanceDefinition? FindId(Guid id) => definitions.FirstOrDefault(d => d.Id == id && !d.IsDeleted);

        internal void AddLoaded(InstanceDefinition definition)
        {
            definition.Index = definitions.Count;
            definitions.Add(definition);
        }

        public IEnumerator<InstanceDefinition> GetEnumerator() => definitions.Where(d => !d.IsDeleted).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class InstanceDefinitionTableEventArgs : EventArgs
    {
        internal InstanceDefinitionTableEventArgs(InstanceDefinitionTableEventType type, InstanceDefinition newState) { EventType = type; NewState = newState; }

        public InstanceDefinitionTableEventType EventType { get; }
        public InstanceDefinition NewState { get; }
    }

    public partial class LayerTableEventArgs : EventArgs
    {
        internal LayerTableEventArgs(RhinoDoc document, LayerTableEventType type, Layer? newState, Layer? oldState)
        {
            Document = document; EventType = type; NewState = newState!; OldState = oldState!;
        }

        public RhinoDoc Document { get; }
        public LayerTableEventType EventType { get; }
        public Layer NewState { get; }
        public Layer OldState { get; }
    }

    public partial class MaterialTableEventArgs : EventArgs
    {
        internal MaterialTableEventArgs(RhinoDoc document, MaterialTableEventType type, int index) { Document = document; EventType = type; Index = index; }

        public RhinoDoc Document { get; }
        public MaterialTableEventType EventType { get; }
        public int Index { get; }
    }
}

namespace Rhino.DocObjects
{
    public partial class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject obj) { TheObject = obj; }

        public RhinoObject TheObject { get; }
    }

    public partial class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoObject obj, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
        {
            RhinoObject = obj; OldAttributes = oldAttributes; NewAttributes = newAttributes;
        }

        public RhinoObject RhinoObject { get; }
        public ObjectAttributes OldAttributes { get; }
        public ObjectAttributes NewAttributes { get; }
    }

    public partial class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoObject oldObject) { OldRhinoObject = oldObject; }

        public Guid ObjectId => OldRhinoObject.Id;
        public RhinoObject OldRhinoObject { get; }
    }

    public partial class RhinoTransformObjectsEventArgs : EventArgs
    {
        internal RhinoTransformObjectsEventArgs(RhinoObject[] objects) { Objects = objects; }

        public RhinoObject[] Objects { get; }
    }

    public partial class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc document) { Document = document; }

        public RhinoDoc Document { get; }
    }

    public partial class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs() { }
    }
}
