// Stand-in for Revit's UI API (RevitAPIUI): arguments of the UI events. Written from the add-in's calls only.
using System;
using System.Collections.Generic;
using System.Linq;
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

    public class SelectionChangedEventArgs : RevitAPIEventArgs
    {
        private readonly Document document;
        private readonly List<ElementId> selected;

        internal SelectionChangedEventArgs(Document document, IEnumerable<ElementId> selected)
        {
            this.document = document;
            this.selected = selected.ToList();
        }

        public Document GetDocument() => document;
        public ISet<ElementId> GetSelectedElements() => selected.ToHashSet();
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
        internal ThemeChangedEventArgs(ThemeType themeChangedType)
        {
            ThemeChangedType = themeChangedType;
        }

        public ThemeType ThemeChangedType { get; }
    }
}
