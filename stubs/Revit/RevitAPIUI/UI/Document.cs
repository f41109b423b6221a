// Stand-in for Revit's UI API (RevitAPIUI): the UI document, its views and selection.
// Written from the add-in's calls only. There is no screen: a view window is a fixed 1280×720 rectangle and picking
// is cancelled (as when the user presses Esc).
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.StandIn;

namespace Autodesk.Revit.UI
{
    public class UIDocument : IDisposable
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection();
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
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        PointOnElement = 2,
    }

    [Flags]
    public enum ObjectSnapTypes
    {
        None = 0,
    }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>A UI document's selection. The stand-in has no user to pick: every pick prompt is cancelled.</summary>
    public class Selection
    {
        internal Selection()
        {
        }

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            throw new Exceptions.OperationCanceledException("Picking was cancelled.");

        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt) =>
            throw new Exceptions.OperationCanceledException("Picking was cancelled.");
    }
}
