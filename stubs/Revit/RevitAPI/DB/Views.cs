// Stand-in for Revit's API (RevitAPI): views, sheets, viewports, printing and image export settings.
// View values come from the document file's "properties"; the stand-in renders and prints nothing.
// Written from the add-in's calls only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        FloorPlan = 1,
        ThreeD = 9,
    }

    public enum ViewFamily
    {
        Invalid = 101,
        ThreeDimensional = 102,
        Elevation = 112,
        Section = 113,
    }

    public enum ViewDetailLevel
    {
        Undefined = 0,
        Medium = 2,
        Fine = 3,
    }

    public enum DisplayStyle
    {
        HLR = 2,
        Shading = 3,
    }

    public class View : Element
    {
        public ViewType ViewType => Property(nameof(ViewType), this is View3D ? ViewType.ThreeD : ViewType.FloorPlan);
        public bool IsTemplate => Property(nameof(IsTemplate), false);
        public bool CanBePrinted => Property(nameof(CanBePrinted), !IsTemplate);
        public bool IsCallout => Property(nameof(IsCallout), false);
        public string Title => Property(nameof(Title), Name);
        public int Scale => Property(nameof(Scale), 100);
        public ViewDetailLevel DetailLevel { get => Property(nameof(DetailLevel), ViewDetailLevel.Medium); set => SetProperty(nameof(DetailLevel), value); }
        public DisplayStyle DisplayStyle { get => Property(nameof(DisplayStyle), DisplayStyle.HLR); set => SetProperty(nameof(DisplayStyle), value); }
        public XYZ Origin => PropertyXyz(nameof(Origin)) ?? XYZ.Zero;
        public XYZ ViewDirection => PropertyXyz(nameof(ViewDirection)) ?? XYZ.BasisZ;
        public XYZ UpDirection => PropertyXyz(nameof(UpDirection)) ?? XYZ.BasisY;
        private XYZ RightDirection => PropertyXyz(nameof(RightDirection)) ?? UpDirection.CrossProduct(ViewDirection);
        public SketchPlane? SketchPlane { get => Document.GetElement(PropertyId("SketchPlaneId")) as SketchPlane; set => SetProperty("SketchPlaneId", value?.Id.Value); }
        /// <summary>Shows the work plane in the view; the file keeps it as "WorkPlaneShown".</summary>
        public void ShowActiveWorkPlane() => SetProperty("WorkPlaneShown", true);

        /// <summary>The view's extent on its projection plane.</summary>
        public BoundingBoxUV Outline => StandIn.DocumentFile.ReadOutline(this) ?? new BoundingBoxUV(-50, -50, 50, 50);

        public bool GetCategoryHidden(ElementId categoryId) => PropertyIds("HiddenCategoryIds").Contains(categoryId);

        /// <summary>
        /// This stub ignores categoryId and always returns a new, empty settings object. Revit
        /// returns the overrides actually set for that category in the view.
        /// </summary>
        public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) => new OverrideGraphicSettings();

        public ElementId GetCalloutParentId() => PropertyId("CalloutParentId");

        public IList<ElementId> GetReferenceCallouts() => Document.Elements.OfType<View>().Where(v => v.IsCallout && v.GetCalloutParentId() == Id).Select(v => v.Id).ToList();

        /// <summary>One transform from model to the view's projection plane: right, up and view direction around the origin.</summary>
        public IList<TransformWithBoundary> GetModelToProjectionTransforms()
        {
            var toView = Transform.Identity;
            toView.BasisX = RightDirection;
            toView.BasisY = UpDirection;
            toView.BasisZ = ViewDirection;
            toView.Origin = Origin;
            return new List<TransformWithBoundary> { new TransformWithBoundary(toView.Inverse) };
        }

        internal void SetProperty<T>(string key, T value) =>
            Document.RecordChange(this, () => Properties[key] = System.Text.Json.JsonSerializer.SerializeToElement(value, StandIn.DocumentFile.JsonOptions),
                () => Properties.TryGetValue(key, out var old) ? (System.Text.Json.JsonElement?)old : null,
                old => { if (old.HasValue) Properties[key] = old.Value; else Properties.Remove(key); });
    }

    public class TransformWithBoundary
    {
        private readonly Transform transform;

        internal TransformWithBoundary(Transform transform)
        {
            this.transform = transform;
        }

        public Transform GetModelToProjectionTransform() => transform;
    }

    public class OverrideGraphicSettings
    {
        /// <summary>
        /// The detail level is fixed at Undefined here. Revit's settings report whatever detail
        /// level override was set on them.
        /// </summary>
        public ViewDetailLevel DetailLevel => ViewDetailLevel.Undefined;
    }

    public class View3D : View
    {
        public bool IsPerspective => Property(nameof(IsPerspective), false);
        public bool IsSectionBoxActive => Property(nameof(IsSectionBoxActive), false);

        public BoundingBoxXYZ GetSectionBox() => StandIn.DocumentFile.ReadBox(this, "SectionBox") ?? new BoundingBoxXYZ();

        /// <summary>Creates an isometric 3D view of the given view family type.</summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.ThreeDimensional })
            {
                throw new Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view family type.");
            }

            var view = document.Create(new View3D(), "{3D}");
            view.TypeId = viewFamilyTypeId;
            view.Properties[nameof(ViewDirection)] = System.Text.Json.JsonSerializer.SerializeToElement(new[] { -1.0, 1.0, -1.0 });
            return view;
        }
    }

    public class ViewPlan : View
    {
    }

    public class ViewSection : View
    {
    }

    public class ViewDrafting : View
    {
    }

    public class ViewSheet : View
    {
        public string SheetNumber => Property(nameof(SheetNumber), string.Empty);
        public ICollection<ElementId> GetAllViewports() => Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToList();
    }

    public class Viewport : Element
    {
        public ElementId SheetId => PropertyId(nameof(SheetId));
        public ElementId ViewId => PropertyId(nameof(ViewId));
        public XYZ GetBoxCenter() => PropertyXyz("BoxCenter") ?? XYZ.Zero;
        public Outline GetBoxOutline() => StandIn.DocumentFile.ReadBox(this, "BoxOutline") is { } box ? new Outline(box.Min, box.Max) : new Outline(XYZ.Zero, XYZ.Zero);
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily => Property(nameof(ViewFamily), ViewFamily.Invalid);
    }

    public class StartingViewSettings : Element
    {
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;

        public static StartingViewSettings GetStartingViewSettings(Document document) =>
            document.Elements.OfType<StartingViewSettings>().FirstOrDefault() ?? document.Create(new StartingViewSettings(), "Starting View");
    }

    public static class ReferenceableViewUtils
    {
        public static ElementId GetReferencedViewId(Document document, ElementId referenceId) =>
            document.GetElement(referenceId)?.PropertyId("ReferencedViewId") ?? ElementId.InvalidElementId;
    }

    public class Rectangle
    {
        public Rectangle(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }

    public class ViewSet : IEnumerable<View>
    {
        private readonly List<View> views = new();

        public bool Insert(View view)
        {
            if (views.Contains(view))
            {
                return false;
            }

            views.Add(view);
            return true;
        }

        public IEnumerator<View> GetEnumerator() => views.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IViewSheetSet
    {
        ViewSet Views { get; set; }
        IReadOnlyList<View> OrderedViewList { get; }
    }

    public class ViewSheetSet : Element, IViewSheetSet
    {
        public ViewSet Views { get; set; } = new();
        public IReadOnlyList<View> OrderedViewList => Views.ToList();
    }

    public class InSessionViewSheetSet : IViewSheetSet
    {
        public ViewSet Views { get; set; } = new();
        public IReadOnlyList<View> OrderedViewList => Views.ToList();
    }

    /// <summary>The document's sheet-set selection; saving stores the current set as a named ViewSheetSet element.</summary>
    public class ViewSheetSetting
    {
        private readonly Document document;

        internal ViewSheetSetting(Document document)
        {
            this.document = document;
        }

        public IViewSheetSet CurrentViewSheetSet { get; set; } = new InSessionViewSheetSet();
        public InSessionViewSheetSet InSession { get; } = new();

        public bool SaveAs(string newName)
        {
            var set = document.Create(new ViewSheetSet(), newName);
            set.Views = CurrentViewSheetSet.Views;
            CurrentViewSheetSet = set;
            return true;
        }
    }

    public enum PrintRange
    {
        Current = 0,
        Select = 2,
    }

    /// <summary>Print settings of a document. The stand-in prints nothing.</summary>
    public class PrintManager
    {
        internal PrintManager(Document document)
        {
            ViewSheetSetting = new ViewSheetSetting(document);
        }

        public PrintRange PrintRange { get; set; } = PrintRange.Current;
        public ViewSheetSetting ViewSheetSetting { get; }
        /// <summary>
        /// Apply does nothing in this stub. Revit's applies the current print settings.
        /// </summary>
        public void Apply()
        {
        }
    }

    public enum ExportRange
    {
        SetOfViews = 2,
    }

    public enum ZoomFitType
    {
        FitToPage = 0,
        Zoom = 1,
    }

    public enum FitDirectionType
    {
        Horizontal = 0,
    }

    public enum ImageResolution
    {
        DPI_72 = 0,
        DPI_150 = 1,
        DPI_300 = 2,
    }

    public enum ImageFileType
    {
        PNG = 4,
    }

    public class ImageExportOptions
    {
        public string FilePath { get; set; } = string.Empty;
        public ExportRange ExportRange { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int Zoom { get; set; } = 50;
        public int PixelSize { get; set; } = 512;
        public FitDirectionType FitDirection { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        internal IList<ElementId> ViewIds { get; private set; } = new List<ElementId>();

        public void SetViewsAndSheets(IList<ElementId> viewIds) => ViewIds = viewIds.ToList();
    }
}
