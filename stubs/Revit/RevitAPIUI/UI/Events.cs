// Stand-in for Revit's UI API (RevitAPIUI): arguments of the UI events. Written from the add-in's calls only.
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : RevitAPIEventArgs
    {
    }

    public class ViewActivatedEventArgs : RevitAPIPostEventArgs
    {
        internal ViewActivatedEventArgs(Document document, View currentActiveView)
        {
            Document = document;
            CurrentActiveView = currentActiveView;
        }

        public Document Document { get; }
        public View CurrentActiveView { get; }
    }

    /// <summary>Nothing selects in the stand-in: SelectionChanged is never raised.</summary>
    public class SelectionChangedEventArgs : RevitAPIEventArgs
    {
        public ISet<ElementId> GetSelectedElements() => new HashSet<ElementId>();
    }

    public class DockableFrameVisibilityChangedEventArgs : RevitAPIEventArgs
    {
        internal DockableFrameVisibilityChangedEventArgs(DockablePaneId paneId, bool shown)
        {
            PaneId = paneId;
            DockableFrameShown = shown;
        }

        public DockablePaneId PaneId { get; }
        public bool DockableFrameShown { get; }
    }

    public class ThemeChangedEventArgs : RevitAPIEventArgs
    {
        public ThemeType ThemeChangedType { get; }
    }
}
