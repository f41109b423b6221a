// Stand-in for RhinoCommon's Rhino.RhinoDoc: an in-memory document (objects, layers, materials, block
// definitions, views, units) with RhinoCommon's static document events, raised as the real host raises them.
// The stand-in's document file is JSON (see Rhino.StandIn.DocumentFile).
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Display;

namespace Rhino
{
    public partial class RhinoDoc
    {
        private static readonly List<RhinoDoc> OpenDocuments = [];
        private static uint nextSerialNumber = 1;
        private UnitSystem modelUnitSystem = UnitSystem.Millimeters;

        internal RhinoDoc()
        {
            RuntimeSerialNumber = nextSerialNumber++;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Materials = new MaterialTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Views = new ViewTable(this);
            Layers.Add(new Layer { Name = "Default" });
        }

        public static RhinoDoc? ActiveDoc { get; internal set; }

        public uint RuntimeSerialNumber { get; }
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public MaterialTable Materials { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public ViewTable Views { get; }
        /// <summary>The file name without folder ("" until saved or opened).</summary>
        public string Name => string.IsNullOrEmpty(Path) ? string.Empty : System.IO.Path.GetFileName(Path);
        /// <summary>The full path of the document's file ("" until saved or opened).</summary>
        public string Path { get; internal set; } = string.Empty;
        public bool Modified { get; set; }
        public bool UndoRecordingEnabled { get; set; } = true;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public int ModelDistanceDisplayPrecision { get; set; } = 3;
        internal string CustomUnitName { get; set; } = string.Empty;
        internal double CustomMetersPerUnit { get; set; } = 1.0;

        public UnitSystem ModelUnitSystem
        {
            get => modelUnitSystem;
            set => AdjustModelUnitSystem(value, false);
        }

        /// <summary>Sets the model units; with scale, all geometry is scaled by the unit factor (raises UnitsChangedWithScaling).</summary>
        public void AdjustModelUnitSystem(UnitSystem newUnitSystem, bool scale)
        {
            if (newUnitSystem == modelUnitSystem) return;
            var factor = RhinoMath.UnitScale(modelUnitSystem, newUnitSystem);
            modelUnitSystem = newUnitSystem;
            if (scale)
            {
                var xform = Geometry.Transform.Scale(Geometry.Point3d.Origin, factor);
                foreach (var obj in Objects.ToList()) obj.Geometry.Transform(xform);
                UnitsChangedWithScaling?.Invoke(this, new UnitsChangedWithScalingEventArgs(this));
            }
            Modified = true;
            DocumentPropertiesChanged?.Invoke(this, new DocumentEventArgs(this));
        }

        /// <summary>The custom unit's name and the metres in one of it; false unless the model uses custom units.</summary>
        public bool GetCustomUnitSystem(bool modelUnits, out string customUnitName, out double metersPerCustomUnit)
        {
            // The modelUnits argument is ignored here, so the model's custom unit is given either
            // way, whereas RhinoCommon gives the page units' custom unit when it is false.
            customUnitName = CustomUnitName;
            metersPerCustomUnit = CustomMetersPerUnit;
            return modelUnitSystem == UnitSystem.CustomUnits;
        }

        public static RhinoDoc? FromRuntimeSerialNumber(uint serialNumber) => OpenDocuments.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);

        /// <summary>A new document (from a template document file when given), made the active one; raises NewDocument.</summary>
        public static RhinoDoc? Create(string? modelTemplateFileName)
        {
            var doc = string.IsNullOrEmpty(modelTemplateFileName)
                ? new RhinoDoc()
                : StandIn.DocumentFile.Read(modelTemplateFileName, forTemplate: true);
            OpenDocuments.Add(doc);
            ActiveDoc = doc;
            NewDocument?.Invoke(null, new DocumentEventArgs(doc));
            return doc;
        }

        /// <summary>Closes the document: raises CloseDocument and forgets it.</summary>
        internal void Close()
        {
            CloseDocument?.Invoke(this, new DocumentEventArgs(this));
            OpenDocuments.Remove(this);
            if (ActiveDoc == this) ActiveDoc = OpenDocuments.LastOrDefault();
        }

        internal void RaiseSelection(bool selected) => (selected ? SelectObjects : DeselectObjects)?.Invoke(this, new RhinoObjectSelectionEventArgs(this));

        internal static void RaiseAdd(RhinoObject obj) => AddRhinoObject?.Invoke(obj.Document, new RhinoObjectEventArgs(obj));
        internal static void RaiseDelete(RhinoObject obj) => DeleteRhinoObject?.Invoke(obj.Document, new RhinoObjectEventArgs(obj));
        internal static void RaisePurge(RhinoObject obj) => PurgeRhinoObject?.Invoke(obj.Document, new RhinoObjectEventArgs(obj));
        internal static void RaiseReplace(RhinoDoc doc, RhinoObject oldObject) => ReplaceRhinoObject?.Invoke(doc, new RhinoReplaceObjectEventArgs(oldObject));
        internal static void RaiseModifyAttributes(RhinoObject obj, ObjectAttributes oldAttributes, ObjectAttributes newAttributes) =>
            ModifyObjectAttributes?.Invoke(obj.Document, new RhinoModifyObjectAttributesEventArgs(obj, oldAttributes, newAttributes));
        internal static void RaiseBeforeTransform(RhinoDoc doc, RhinoObject[] objects) =>
            BeforeTransformObjects?.Invoke(doc, new RhinoTransformObjectsEventArgs(objects));
        internal static void RaiseDeselectAll(RhinoDoc doc) => DeselectAllObjects?.Invoke(doc, new RhinoDeselectAllObjectsEventArgs());
        internal static void RaiseInstanceDefinitionTable(RhinoDoc doc, InstanceDefinitionTableEventType type, InstanceDefinition newState) =>
            InstanceDefinitionTableEvent?.Invoke(doc, new InstanceDefinitionTableEventArgs(type, newState));
        internal static void RaiseLayerTable(RhinoDoc doc, LayerTableEventType type, Layer? newState, Layer? oldState) =>
            LayerTableEvent?.Invoke(doc, new LayerTableEventArgs(doc, type, newState, oldState));
        internal static void RaiseMaterialTable(RhinoDoc doc, MaterialTableEventType type, int index) =>
            MaterialTableEvent?.Invoke(doc, new MaterialTableEventArgs(doc, type, index));

        public static event EventHandler<DocumentEventArgs>? NewDocument;
        public static event EventHandler<DocumentEventArgs>? CloseDocument;
        public static event EventHandler<DocumentEventArgs>? DocumentPropertiesChanged;
        public static event EventHandler<UnitsChangedWithScalingEventArgs>? UnitsChangedWithScaling;
        public static event EventHandler<RhinoObjectEventArgs>? AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs>? DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs>? PurgeRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs>? ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs>? ModifyObjectAttributes;
        public static event EventHandler<RhinoTransformObjectsEventArgs>? BeforeTransformObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs>? SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs>? DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs>? DeselectAllObjects;
        public static event EventHandler<InstanceDefinitionTableEventArgs>? InstanceDefinitionTableEvent;
        public static event EventHandler<LayerTableEventArgs>? LayerTableEvent;
        public static event EventHandler<MaterialTableEventArgs>? MaterialTableEvent;

        // The plug-ins subscribe to these; nothing here opens or saves a document or undeletes an object.
#pragma warning disable CS0067
        public static event EventHandler<DocumentOpenEventArgs>? BeginOpenDocument;
        public static event EventHandler<DocumentOpenEventArgs>? EndOpenDocument;
        public static event EventHandler<DocumentOpenEventArgs>? EndOpenDocumentInitialViewUpdate;
        public static event EventHandler<DocumentSaveEventArgs>? BeginSaveDocument;
        public static event EventHandler<RhinoObjectEventArgs>? UndeleteRhinoObject;
#pragma warning restore CS0067
    }

    public partial class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc? document) { Document = document!; }

        public RhinoDoc Document { get; }
    }

    public partial class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc document, string fileName, bool merge) : base(document)
        {
            FileName = fileName;
            Merge = merge;
        }

        public string FileName { get; }
        public bool Merge { get; }
    }

    public partial class DocumentSaveEventArgs : DocumentEventArgs
    {
        internal DocumentSaveEventArgs(RhinoDoc document) : base(document) { }
    }

    public partial class UnitsChangedWithScalingEventArgs : DocumentEventArgs
    {
        internal UnitsChangedWithScalingEventArgs(RhinoDoc document) : base(document) { }
    }
}
