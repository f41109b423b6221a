// Stand-in for Revit's API (RevitAPI): the element classes the add-in reads. Values beyond parameters come from the
// element's "properties" in the document file (StandIn/DocumentFile.cs), keyed by the member name, with neutral
// defaults. Written from the add-in's calls only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class Instance : Element
    {
        public virtual Transform GetTotalTransform() => StandIn.DocumentFile.ReadTransform(this) ?? Transform.Identity;
    }

    public enum FamilyInstanceReferenceType
    {
        Left = 0,
        CenterLeftRight = 1,
        Right = 2,
        Front = 3,
        CenterFrontBack = 4,
        Back = 5,
        Bottom = 6,
        CenterElevation = 7,
        Top = 8,
        StrongReference = 13,
    }

    public class FamilyInstance : Instance
    {
        public FamilySymbol? Symbol => Document.GetElement(TypeId) as FamilySymbol;
        public FamilyInstance? SuperComponent => Document.GetElement(PropertyId("SuperComponentId")) as FamilyInstance;
        public XYZ FacingOrientation => PropertyXyz(nameof(FacingOrientation)) ?? XYZ.BasisY;
        public XYZ HandOrientation => PropertyXyz(nameof(HandOrientation)) ?? XYZ.BasisX;
        public Structure.StructuralType StructuralType => Property(nameof(StructuralType), Structure.StructuralType.NonStructural);
        /// <summary>
        /// Always null in this stub, unlike Revit, which gives the MEP model, with its connectors,
        /// for an instance of an MEP family.
        /// </summary>
        public MEPModel? MEPModel => null;
        public ICollection<ElementId> GetSubComponentIds() => Document.Elements.OfType<FamilyInstance>().Where(i => i.PropertyId("SuperComponentId") == Id).Select(i => i.Id).ToList();
        /// <summary>
        /// Always an empty list here, unlike Revit, which gives the family's references of the
        /// requested type.
        /// </summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType) => new List<Reference>();

        /// <summary>Its own geometry when the file gives it one, else its symbol's geometry placed by its transform.</summary>
        internal override IEnumerable<GeometryObject> GeometryObjects()
        {
            var own = base.GeometryObjects().ToList();
            if (own.Count > 0 || Symbol is not { } symbol)
            {
                return own;
            }

            var symbolGeometry = symbol.GeometryObjects().ToList();
            return symbolGeometry.Count == 0
                ? own
                : new GeometryObject[] { new GeometryInstance(new GeometryElement(symbolGeometry), GetTotalTransform(), symbol.Id) };
        }
    }

    public class MEPModel
    {
        public ConnectorManager? ConnectorManager => null;
    }

    public class FamilySymbol : ElementType
    {
        public Family? Family => Document.GetElement(PropertyId("FamilyId")) as Family;

        /// <summary>The stand-in renders no previews.</summary>
        public System.Drawing.Bitmap? GetPreviewImage(System.Drawing.Size size) => null;
    }

    public class Family : Element
    {
    }

    public class RevitLinkInstance : Instance
    {
        public Document? GetLinkDocument() => StandIn.DocumentFile.GetLinkDocument(this);
    }

    public enum LinkedFileStatus
    {
        Loaded = 2,
    }

    public class RevitLinkType : ElementType
    {
        public ElementId GetParentId() => PropertyId("ParentId");

        public bool IsNestedLink => Property(nameof(IsNestedLink), false);
        public LinkedFileStatus GetLinkedFileStatus() => Property("LinkedFileStatus", LinkedFileStatus.Loaded);
        public ExternalFileReference GetExternalFileReference() => new ExternalFileReference(Property("Path", string.Empty));
        public System.Drawing.Bitmap? GetPreviewImage(System.Drawing.Size size) => null;
    }

    public class ExternalFileReference
    {
        internal ExternalFileReference(string path)
        {
            Path = new ModelPath(path);
        }

        private ModelPath Path { get; }
        public ModelPath GetAbsolutePath() => Path;
    }

    public class CADLinkType : ElementType
    {
    }

    public class ImportInstance : Instance
    {
    }

    public class ImageType : ElementType
    {
        public string Path => Property(nameof(Path), string.Empty);

        /// <summary>The stand-in keeps no image data.</summary>
        public System.Drawing.Bitmap? GetImage() => null;
    }

    public class ImageInstance : Element
    {
    }

    public class HostObject : Element
    {
        /// <summary>Elements hosted by this one (doors, windows, openings...).</summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Document.Elements.Where(e => e.OwnerHostId == Id && (addRectOpenings || e is not Opening)).Select(e => e.Id).ToList();
    }

    public class HostObjAttributes : ElementType
    {
        /// <summary>
        /// Always null in this stub, so no layers or widths are ever read from a type; Revit gives
        /// the layer structure of layered wall, floor, ceiling and roof types.
        /// </summary>
        public CompoundStructure? GetCompoundStructure() => null;
    }

    public class CompoundStructure
    {
        public double GetWidth() => GetLayers().Sum(l => l.Width);

        public IList<CompoundStructureLayer> GetLayers() => new List<CompoundStructureLayer>();
    }

    public class CompoundStructureLayer
    {
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public double Width { get; set; }
    }

    public enum WallKind
    {
        Basic = 0,
    }

    public enum WallCrossSection
    {
        Vertical = 0,
    }

    public class Wall : HostObject
    {
        public WallType? WallType => Document.GetElement(TypeId) as WallType;
        public double Width => Property(nameof(Width), WallType?.Width ?? 0.0);
        public XYZ Orientation => PropertyXyz(nameof(Orientation)) ?? XYZ.BasisY;
        public WallCrossSection CrossSection => Property(nameof(CrossSection), WallCrossSection.Vertical);
        /// <summary>
        /// Always null here, unlike Revit, which gives the grid of a curtain wall.
        /// </summary>
        public CurtainGrid? CurtainGrid => null;
        public ElementId SketchId => PropertyId(nameof(SketchId));
    }

    public class WallType : HostObjAttributes
    {
        public WallKind Kind => Property(nameof(Kind), WallKind.Basic);
        public double Width => Property(nameof(Width), 0.0);
    }

    public class CurtainGrid
    {
    }

    public class CurtainGridLine : Element
    {
        /// <summary>
        /// No curve and empty segment arrays here; Revit gives the grid line's full curve and its
        /// existing and skipped segments.
        /// </summary>
        public Curve? FullCurve => null;
        public CurveArray AllSegmentCurves => new();
        public CurveArray ExistingSegmentCurves => new();
        public CurveArray SkippedSegmentCurves => new();
    }

    public class CeilingAndFloor : HostObject
    {
        public SlabShapeEditor GetSlabShapeEditor() => new SlabShapeEditor();
    }

    public class Floor : CeilingAndFloor
    {
    }

    public class Ceiling : CeilingAndFloor
    {
    }

    public class FloorType : HostObjAttributes
    {
    }

    public class CeilingType : HostObjAttributes
    {
    }

    public class SlabShapeEditor
    {
        /// <summary>
        /// Always false here, so no edited slab shape is ever seen; Revit reports whether shape
        /// editing is enabled for the element.
        /// </summary>
        public bool IsEnabled => false;
    }

    public class RoofBase : HostObject
    {
        public SlabShapeEditor GetSlabShapeEditor() => new SlabShapeEditor();
    }

    public class FootPrintRoof : RoofBase
    {
        /// <summary>
        /// No profiles, and no edge defines a slope or has an offset here; Revit reads these from
        /// the roof's footprint sketch.
        /// </summary>
        public ModelCurveArrArray GetProfiles() => new ModelCurveArrArray();
        public bool get_DefinesSlope(ModelCurve curve) => false;
        public double get_Offset(ModelCurve curve) => 0;
    }

    public class ModelCurveArrArray : IEnumerable<ModelCurveArray>
    {
        private readonly List<ModelCurveArray> arrays = new();

        public IEnumerator<ModelCurveArray> GetEnumerator() => arrays.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RoofType : HostObjAttributes
    {
    }

    public class MEPCurve : HostObject
    {
        public double Diameter => Property(nameof(Diameter), 0.0);
        public double Width => Property(nameof(Width), 0.0);
        public double Height => Property(nameof(Height), 0.0);
        /// <summary>
        /// A new, empty manager on each call, unlike Revit, which gives the curve's own connectors.
        /// </summary>
        public ConnectorManager ConnectorManager => new ConnectorManager();
    }

    public class ConnectorManager
    {
        public ConnectorSet Connectors { get; } = new();
    }

    public class ConnectorSet : IEnumerable<Connector>
    {
        private readonly List<Connector> connectors = new();

        public IEnumerator<Connector> GetEnumerator() => connectors.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum ConnectorType
    {
        End = 1,
    }

    public enum ConnectorProfileType
    {
        Round = 0,
    }

    public class Connector
    {
        public ConnectorSet AllRefs { get; } = new();
        public ConnectorType ConnectorType { get; internal set; }
        public Transform CoordinateSystem { get; internal set; } = Transform.Identity;
        public Element? Owner { get; internal set; }
        public ConnectorProfileType Shape { get; internal set; }
    }

    public class FabricationPart : Element
    {
    }

    public abstract class DatumPlane : Element
    {
        /// <summary>
        /// Always false here; Revit reports whether the datum's bubble shows at that end in the
        /// given view.
        /// </summary>
        public bool IsBubbleVisibleInView(DatumEnds datumEnd, View view) => false;
    }

    public enum DatumEnds
    {
        End0 = 0,
        End1 = 1,
    }

    public class Level : DatumPlane
    {
        public ElementId FindAssociatedPlanViewId() =>
            Document.Elements.OfType<ViewPlan>().FirstOrDefault(v => v.LevelId == Id)?.Id ?? ElementId.InvalidElementId;

        public double Elevation => Property(nameof(Elevation), 0.0);
        public double ProjectElevation => Property(nameof(ProjectElevation), Elevation);

        public static Level Create(Document document, double elevation)
        {
            var level = document.Create(new Level(), $"Level {elevation}");
            level.Properties[nameof(Elevation)] = System.Text.Json.JsonSerializer.SerializeToElement(elevation);
            return level;
        }
    }

    public class Grid : DatumPlane
    {
    }

    public class ReferencePlane : Element
    {
    }

    public class ReferencePoint : Element
    {
        public XYZ Position => PropertyXyz(nameof(Position)) ?? XYZ.Zero;
    }

    public class SpatialElement : Element
    {
        public string Number => Property(nameof(Number), string.Empty);
        public SpatialElementType SpatialElementType => Property(nameof(SpatialElementType), SpatialElementType.Room);

        /// <summary>Boundaries are not modelled by the stand-in.</summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => new List<IList<BoundarySegment>>();
    }

    public enum SpatialElementType
    {
        Room = 0,
    }

    public class Area : SpatialElement
    {
        public Level? Level => Document.GetElement(LevelId) as Level;
    }

    public class BoundarySegment
    {
        public ElementId ElementId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId LinkElementId { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Always throws here, unlike Revit, which gives the segment's boundary curve.
        /// </summary>
        public Curve GetCurve() => throw new Exceptions.InvalidOperationException("The stand-in keeps no boundaries.");
    }

    public enum SpatialElementBoundaryLocation
    {
        Finish = 0,
    }

    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
        public bool StoreFreeBoundaryFaces { get; set; }
    }

    public class AreaVolumeSettings : Element
    {
        public SpatialElementBoundaryLocation GetSpatialElementBoundaryLocation(SpatialElementType spatialElementType) =>
            Property("SpatialElementBoundaryLocation", SpatialElementBoundaryLocation.Finish);

        public static AreaVolumeSettings GetAreaVolumeSettings(Document document) =>
            document.Elements.OfType<AreaVolumeSettings>().FirstOrDefault() ?? new AreaVolumeSettings { Document = document };
    }

    public class CurveElement : Element
    {
        public Curve? GeometryCurve => StandIn.DocumentFile.ReadCurve(this);
        public SketchPlane? SketchPlane => Document.GetElement(PropertyId("SketchPlaneId")) as SketchPlane;
    }

    public class ModelCurve : CurveElement
    {
    }

    public class ModelText : Element
    {
    }

    public class SketchPlane : Element
    {
        private Plane plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero);

        public Plane GetPlane() => plane;

        public static SketchPlane Create(Document document, Plane plane)
        {
            var sketchPlane = document.Create(new SketchPlane(), "Sketch Plane");
            sketchPlane.plane = plane;
            return sketchPlane;
        }

        /// <summary>A sketch plane through the referenced point, facing up.</summary>
        public static SketchPlane Create(Document document, Reference reference) =>
            Create(document, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, reference.GlobalPoint ?? XYZ.Zero));
    }

    public class Sketch : Element
    {
        /// <summary>
        /// Always empty, unlike Revit, which gives the sketch's profile loops.
        /// </summary>
        public CurveArrArray Profile => new();
    }

    public class Opening : Element
    {
        public Element? Host => Document.GetElement(OwnerHostId);
        public bool IsRectBoundary => Property(nameof(IsRectBoundary), false);
        /// <summary>
        /// Always empty here; Revit gives the corner points of a rectangular opening.
        /// </summary>
        public IList<XYZ> BoundaryRect => new List<XYZ>();
    }

    public class DirectShape : Element
    {
        private readonly List<GeometryObject> shape = new();
        private Transform? placement;

        /// <summary>Its shape, or the shape of its type where it was placed.</summary>
        internal override IEnumerable<GeometryObject> GeometryObjects() =>
            shape.Count > 0 || placement == null || Document.GetElement(TypeId) is not DirectShapeType type
                ? shape.ToList()
                : type.Shape.Select(g => GeometryElement.Transformed(g, placement)).ToList();

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            var directShape = document.Create(new DirectShape(), "Direct Shape");
            directShape.Category = document.Settings.Categories.Find(categoryId);
            return directShape;
        }

        /// <summary>
        /// The definitionId is ignored here, and the placed geometry comes from the type's own
        /// shape; Revit looks the definition up in the document's direct shape library.
        /// </summary>
        public static DirectShape CreateElementInstance(Document document, ElementId typeId, ElementId categoryId, string definitionId, Transform transform)
        {
            var directShape = CreateElement(document, categoryId);
            directShape.TypeId = typeId;
            directShape.placement = transform;
            return directShape;
        }

        public void SetName(string name) => Name = name;

        public static bool IsValidCategoryId(ElementId categoryId, Document document) => document.Settings.Categories.Find(categoryId) != null;

        public void AppendShape(IList<GeometryObject> geometry) => Document.RecordChange(this, () => shape.AddRange(geometry), () => shape.Count, count => shape.RemoveRange(count, shape.Count - count));

        public void SetShape(IList<GeometryObject> geometry) => Document.RecordChange(this, () => { shape.Clear(); shape.AddRange(geometry); }, () => shape.ToList(), old => { shape.Clear(); shape.AddRange(old); });
    }

    public class DirectShapeType : ElementType
    {
        public static DirectShapeType Create(Document document, string name, ElementId categoryId)
        {
            var type = document.Create(new DirectShapeType(), name);
            type.Category = document.Settings.Categories.Find(categoryId);
            return type;
        }

        internal List<GeometryObject> Shape { get; } = new();

        public void AppendShape(IList<GeometryObject> geometry) => Document.RecordChange(this, () => Shape.AddRange(geometry), () => Shape.Count, count => Shape.RemoveRange(count, Shape.Count - count));

        public void SetShape(IList<GeometryObject> geometry) => Document.RecordChange(this, () => { Shape.Clear(); Shape.AddRange(geometry); }, () => Shape.ToList(), old => { Shape.Clear(); Shape.AddRange(old); });
    }

    /// <summary>Nothing reads a document's shape definitions back: the stand-in keeps none.</summary>
    public class DirectShapeLibrary
    {
        private DirectShapeLibrary()
        {
        }

        public static DirectShapeLibrary GetDirectShapeLibrary(Document document) => new DirectShapeLibrary();

        public void AddDefinitionType(string id, ElementId typeId)
        {
        }
    }

    public class DataStorage : Element
    {
        public static DataStorage Create(Document document) => document.Create(new DataStorage(), "Data Storage");
    }

    public class Material : Element
    {
        private Color? color;
        private int? transparency;
        private bool? useRenderAppearanceForShading;

        public Color Color
        {
            get => color ?? StandIn.DocumentFile.ReadColor(this) ?? new Color(127, 127, 127);
            set => Document.RecordChange(this, () => color = value, () => color, old => color = old);
        }

        public int Transparency
        {
            get => transparency ?? Property(nameof(Transparency), 0);
            set => Document.RecordChange(this, () => transparency = value, () => transparency, old => transparency = old);
        }

        public bool UseRenderAppearanceForShading
        {
            get => useRenderAppearanceForShading ?? Property(nameof(UseRenderAppearanceForShading), false);
            set => Document.RecordChange(this, () => useRenderAppearanceForShading = value, () => useRenderAppearanceForShading, old => useRenderAppearanceForShading = old);
        }

        public static ElementId Create(Document document, string name) => document.Create(new Material(), name).Id;
    }

    public class GraphicsStyle : Element
    {
        public Category? GraphicsStyleCategory => Category;
    }

    public class DesignOption : Element
    {
        public bool IsPrimary => Property(nameof(IsPrimary), false);
    }

    public class ProjectInfo : Element
    {
    }

    public class ElementTransformUtils
    {
        /// <summary>Moves an element's location (point or curve) by a vector.</summary>
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            var element = document.GetElement(elementId) ?? throw new Exceptions.ArgumentException("elementId is not an element of the document.");
            var moved = element.Location switch
            {
                LocationPoint point => new LocationPoint(point.Point.Add(translation), point.Rotation),
                LocationCurve curve => new LocationCurve(curve.Curve.CreateTransformed(Transform.CreateTranslation(translation))),
                _ => element.Location,
            };
            document.RecordChange(element, () => element.Location = moved, () => element.Location, old => element.Location = old);
        }
    }

    public static class InstanceVoidCutUtils
    {
        /// <summary>
        /// Always false here, and the getter below always gives an empty list, so no void cuts are
        /// seen; Revit checks and lists the element's cutting voids.
        /// </summary>
        public static bool CanBeCutWithVoid(Element element) => false;
        public static ICollection<ElementId> GetCuttingVoidInstances(Element element) => new List<ElementId>();
    }

    public static class SolidSolidCutUtils
    {
        /// <summary>
        /// Always false, with an empty list below, unlike Revit, which checks and lists the solids
        /// cutting the element.
        /// </summary>
        public static bool IsAllowedForSolidCut(Element element) => false;
        public static ICollection<ElementId> GetCuttingSolids(Element element) => new List<ElementId>();
    }

    public enum ElementReferenceType
    {
        REFERENCE_TYPE_NONE = 0,
        REFERENCE_TYPE_LINEAR = 1,
        REFERENCE_TYPE_SURFACE = 2,
        REFERENCE_TYPE_FOREIGN = 3,
    }

    public class Reference
    {
        private Reference(ElementId elementId, ElementId linkedElementId, ElementReferenceType type, XYZ? globalPoint)
        {
            ElementId = elementId;
            LinkedElementId = linkedElementId;
            ElementReferenceType = type;
            GlobalPoint = globalPoint;
        }

        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; } = ElementId.InvalidElementId;
        public ElementReferenceType ElementReferenceType { get; }
        public XYZ? GlobalPoint { get; internal set; }

        internal static Reference AtPoint(ElementId elementId, XYZ point) => new Reference(elementId, ElementId.InvalidElementId, ElementReferenceType.REFERENCE_TYPE_SURFACE, point);

        public Reference CreateLinkReference(RevitLinkInstance linkInstance) =>
            new Reference(linkInstance.Id, ElementId, ElementReferenceType, GlobalPoint);
    }

    public class ReferenceWithContext
    {
        internal ReferenceWithContext(Reference reference, double proximity)
        {
            Reference = reference;
            Proximity = proximity;
        }

        public Reference Reference { get; }
        public double Proximity { get; }
        public Reference GetReference() => Reference;
    }

    /// <summary>Casts rays against elements' bounding boxes (the stand-in has no other geometry).</summary>
    public class ReferenceIntersector
    {
        private readonly View3D view;

        public ReferenceIntersector(View3D view)
        {
            this.view = view;
        }

        public IList<ReferenceWithContext> Find(XYZ origin, XYZ direction)
        {
            var results = new List<ReferenceWithContext>();
            var ray = direction.Normalize();
            foreach (var element in new FilteredElementCollector(view.Document, view.Id))
            {
                if (element.get_BoundingBox(null) is { } box && HitBox(origin, ray, box) is { } distance)
                {
                    results.Add(new ReferenceWithContext(Reference.AtPoint(element.Id, origin.Add(ray.Multiply(distance))), distance));
                }
            }

            return results;
        }

        private static double? HitBox(XYZ origin, XYZ ray, BoundingBoxXYZ box)
        {
            double near = double.NegativeInfinity, far = double.PositiveInfinity;
            for (var axis = 0; axis < 3; axis++)
            {
                var o = origin[axis];
                var d = ray[axis];
                var min = box.Min[axis];
                var max = box.Max[axis];
                if (Math.Abs(d) < 1e-12)
                {
                    if (o < min || o > max)
                    {
                        return null;
                    }

                    continue;
                }

                var t1 = (min - o) / d;
                var t2 = (max - o) / d;
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }

            return near <= far && far >= 0 ? Math.Max(near, 0) : null;
        }
    }

    public static class LabelUtils
    {
        /// <summary>
        /// Gives the group's type id string itself, not the localized user-visible label Revit
        /// returns.
        /// </summary>
        public static string GetLabelForGroup(ForgeTypeId groupTypeId) => groupTypeId.TypeId;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        public double BaseOffset => Property(nameof(BaseOffset), 0.0);
        public double UnboundedHeight => Property(nameof(UnboundedHeight), 0.0);
    }

    public class Stairs : Element
    {
        public double BaseElevation => Property(nameof(BaseElevation), 0.0);
        public ElementId MultistoryStairsId => PropertyId(nameof(MultistoryStairsId));
        public ICollection<ElementId> GetStairsLandings() => Document.Elements.OfType<StairsLanding>().Where(e => e.OwnerHostId == Id).Select(e => e.Id).ToList();
        public ICollection<ElementId> GetStairsRuns() => Document.Elements.OfType<StairsRun>().Where(e => e.OwnerHostId == Id).Select(e => e.Id).ToList();
        public ICollection<ElementId> GetStairsSupports() => PropertyIds("SupportIds").ToList();
    }

    public class StairsType : ElementType
    {
        public ElementId RunType => PropertyId(nameof(RunType));
    }

    public enum StairsRunStyle
    {
        Straight = 0,
        Winder = 1,
        FreeForm = 3,
    }

    public class StairsRun : Element
    {
        public double ActualRunWidth => Property(nameof(ActualRunWidth), 0.0);
        public double BaseElevation => Property(nameof(BaseElevation), 0.0);
        public double TopElevation => Property(nameof(TopElevation), 0.0);
        public StairsRunStyle StairsRunStyle => Property(nameof(StairsRunStyle), StairsRunStyle.Straight);
        public Stairs? GetStairs() => Document.GetElement(OwnerHostId) as Stairs;
        /// <summary>
        /// An empty loop here, unlike Revit, which gives the run's stairs path.
        /// </summary>
        public CurveLoop GetStairsPath() => new CurveLoop();
    }

    public class StairsRunType : ElementType
    {
        public bool HasRisers => Property(nameof(HasRisers), false);
        public bool HasTreads => Property(nameof(HasTreads), true);
    }

    public class StairsLanding : Element
    {
        public double BaseElevation => Property(nameof(BaseElevation), 0.0);
        public double Thickness => Property(nameof(Thickness), 0.0);

        /// <summary>Lines through the corners listed in "Footprint" ([[x,y,z], ...]), closed back to the first.</summary>
        public CurveLoop GetFootprintBoundary()
        {
            var loop = new CurveLoop();
            var corners = Properties.TryGetValue("Footprint", out var value) ? value.EnumerateArray().Select(StandIn.DocumentFile.ReadXyz).ToList() : new List<XYZ>();
            for (var i = 0; i < corners.Count; i++)
            {
                loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % corners.Count]));
            }

            return loop;
        }
    }

    public class MultistoryStairs : Element
    {
        /// <summary>Stairs follow the standard stairs unless the file lists them in "UnpinnedStairsIds".</summary>
        public bool IsPinned(Stairs stairs) => !PropertyIds("UnpinnedStairsIds").Contains(stairs.Id);
        public ElementId StandardStairsId => PropertyId(nameof(StandardStairsId));
        public ISet<ElementId> GetAllStairsIds() => Document.Elements.OfType<Stairs>().Where(s => s.MultistoryStairsId == Id).Select(s => s.Id).ToHashSet();
        /// <summary>
        /// Always empty here; Revit lists the levels at which that stairs is placed.
        /// </summary>
        public ISet<ElementId> GetStairsPlacementLevels(Stairs stairs) => new HashSet<ElementId>();
    }

    public class Railing : Element
    {
        /// <summary>
        /// Always empty here; Revit gives the railing's path curves.
        /// </summary>
        public IList<Curve> GetPath() => new List<Curve>();
    }

    public class ContinuousRail : Element
    {
        /// <summary>
        /// Always empty here; Revit gives the rail's path curves.
        /// </summary>
        public IList<Curve> GetPath() => new List<Curve>();
    }

    public class TopographySurface : Element
    {
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement
    {
        public double BaseOffset => Property(nameof(BaseOffset), 0.0);
        public double UnboundedHeight => Property(nameof(UnboundedHeight), 0.0);
    }

    public class Duct : MEPCurve
    {
    }

    public class FlexDuct : MEPCurve
    {
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType
    {
        NonStructural = 0,
        Beam = 1,
    }

    public class Rebar : Element
    {
    }

    public class RebarInSystem : Element
    {
    }

    public class RebarCoupler : Element
    {
    }

    public class FabricSheet : Element
    {
    }

    public class StructuralConnectionHandler : Element
    {
    }

    public class Truss : Element
    {
    }
}
