// Stand-in for Revit's UI API (RevitAPIUI): the UI document, its views and selection.
// Written from the add-in's calls only. There is no screen: a view window is a fixed 1280×720 rectangle and picking
// is cancelled (as when the user presses Esc).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.StandIn;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public class UIDocument : IDisposable
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection(this);
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; }
        internal RevitSession? Session => RevitSession.Find(Document.Application);

        /// <summary>Setting the active view raises ViewActivated.</summary>
        public View? ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value != null)
                {
                    Session?.ActivateView(this, value);
                }
            }
        }

        public IList<UIView> GetOpenUIViews() => ActiveView is { } view ? new List<UIView> { UIView.For(view) } : new List<UIView>();

        public void RefreshActiveView()
        {
        }

        public void UpdateAllOpenViews()
        {
        }

        public void ShowElements(ICollection<ElementId> elementIds)
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A view's window. The stand-in keeps the zoom corners; nothing is drawn.</summary>
    public class UIView
    {
        private static readonly Dictionary<long, UIView> Views = new();
        private XYZ corner1;
        private XYZ corner2;

        private UIView(View view)
        {
            ViewId = view.Id;
            var outline = view.Outline;
            var toModel = view.GetModelToProjectionTransforms()[0].GetModelToProjectionTransform().Inverse;
            corner1 = toModel.OfPoint(new XYZ(outline.Min.U, outline.Min.V, 0));
            corner2 = toModel.OfPoint(new XYZ(outline.Max.U, outline.Max.V, 0));
        }

        internal static UIView For(View view)
        {
            lock (Views)
            {
                if (!Views.TryGetValue(view.Id.Value, out var uiView) || uiView.ViewId != view.Id)
                {
                    Views[view.Id.Value] = uiView = new UIView(view);
                }

                return uiView;
            }
        }

        public ElementId ViewId { get; }
        public Rectangle GetWindowRectangle() => new Rectangle(0, 0, 1280, 720);
        public IList<XYZ> GetZoomCorners() => new List<XYZ> { corner1, corner2 };

        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2)
        {
            corner1 = viewCorner1;
            corner2 = viewCorner2;
        }

        public void Close()
        {
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Nothing = 0,
        Element = 1,
        PointOnElement = 2,
        Edge = 3,
        Face = 4,
        LinkedElement = 5,
        Subelement = 6,
    }

    [Flags]
    public enum ObjectSnapTypes
    {
        None = 0,
        Endpoints = 1,
        Midpoints = 2,
        Nearest = 4,
    }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>The selected elements of a UI document; changing them raises SelectionChanged.</summary>
    public class Selection
    {
        private readonly UIDocument document;
        private List<ElementId> selected = new();

        internal Selection(UIDocument document)
        {
            this.document = document;
        }

        public ICollection<ElementId> GetElementIds() => selected.ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            selected = elementIds.ToList();
            document.Session?.RaiseSelectionChanged(document.Document, selected);
        }

        /// <summary>The pick queued by <see cref="StandIn.RevitSession.PickNext"/>, as a user's click on an element; cancelled without one, or where the filter refuses it.</summary>
        public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null!, statusPrompt);

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            var pick = StandIn.RevitSession.TakePick() ?? throw new Exceptions.OperationCanceledException("Picking was cancelled (no pick was queued).");
            var element = document.Document.GetElement(pick.Element) ?? throw new Exceptions.OperationCanceledException("The picked element is not in the document.");
            var reference = Reference.AtPoint(pick.Element, pick.Point);
            if (selectionFilter != null && (!selectionFilter.AllowElement(element) || !selectionFilter.AllowReference(reference, pick.Point)))
            {
                throw new Exceptions.OperationCanceledException("The picked element is not allowed here.");
            }

            return reference;
        }

        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt) =>
            StandIn.RevitSession.TakePick()?.Point ?? throw new Exceptions.OperationCanceledException("Picking was cancelled (no pick was queued).");
    }
}
