// Part of the Revit API stand-in (RevitAPIUI), not of Revit's API: one running "Revit" for a host program or a test.
// It owns the application, the UI application objects, the ribbon, dockable panes and UI events, and does what
// Revit's UI would do: open and activate documents, activate views.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.StandIn
{
    public class RevitSession
    {
        private static readonly List<RevitSession> Sessions = new();
        private readonly List<Pane> panes = new();
        private readonly List<UIDocument> uiDocuments = new();

        private RevitSession(string versionNumber, string versionBuild, bool isLateAddinLoading)
        {
            Application = new Application(versionNumber, versionBuild);
            IsLateAddinLoading = isLateAddinLoading;
            UIApplication = new UIApplication(this);
            UIControlledApplication = new UIControlledApplication(this, UIApplication);
        }

        /// <summary>Where task dialogs and session messages are written (the console unless set).</summary>
        public static TextWriter Output { get; set; } = Console.Out;

        /// <summary>The session started last; external events and panes belong to it.</summary>
        public static RevitSession? Current { get; private set; }

        public Application Application { get; }
        public UIControlledApplication UIControlledApplication { get; }
        public UIApplication UIApplication { get; }
        public bool IsLateAddinLoading { get; }
        internal bool IsInitialized { get; private set; }
        public Ribbon Ribbon { get; } = new();
        public IReadOnlyList<Pane> Panes => panes;
        public UIDocument? ActiveUIDocument { get; private set; }

        internal event EventHandler<IdlingEventArgs>? Idling;
        internal event EventHandler<ViewActivatedEventArgs>? ViewActivated;
        internal event EventHandler<SelectionChangedEventArgs>? SelectionChanged;
        internal event EventHandler<DockableFrameVisibilityChangedEventArgs>? DockableFrameVisibilityChanged;
        internal event EventHandler<ThemeChangedEventArgs>? ThemeChanged;

        public static RevitSession Start(string versionNumber = "2024", string versionBuild = "24.0.0.0", bool isLateAddinLoading = false)
        {
            var session = new RevitSession(versionNumber, versionBuild, isLateAddinLoading);
            lock (Sessions)
            {
                Sessions.Add(session);
            }

            Current = session;
            return session;
        }

        internal static RevitSession? Find(Application application)
        {
            lock (Sessions)
            {
                return Sessions.FirstOrDefault(s => s.Application == application);
            }
        }

        /// <summary>Start-up is over: ApplicationInitialized is raised and registered panes come to exist.</summary>
        public void Initialize()
        {
            IsInitialized = true;
            Application.ControlledApplication.RaiseApplicationInitialized();
        }

        public UIDocument OpenAndActivate(string fileName)
        {
            var document = Application.OpenDocumentFile(fileName);
            var uiDocument = uiDocuments.FirstOrDefault(u => u.Document == document) ?? new UIDocument(document);
            if (!uiDocuments.Contains(uiDocument))
            {
                uiDocuments.Add(uiDocument);
            }

            if (document.ActiveView is { } view)
            {
                ActivateView(uiDocument, view);
            }

            ActiveUIDocument = uiDocument;

            return uiDocument;
        }

        internal void ActivateView(UIDocument uiDocument, View view)
        {
            ActiveUIDocument = uiDocument;
            uiDocument.Document.ActiveView = view;
            ViewActivated?.Invoke(UIApplication, new ViewActivatedEventArgs(uiDocument.Document, view));
        }

        /// <summary>
        /// Revit queues a posted command and runs it after the current API call returns; this stub
        /// only writes the command's name to Output, and the command never runs.
        /// </summary>
        internal void PostCommand(RevitCommandId commandId)
        {
            Output.WriteLine($"[Revit] command posted: {commandId.Name}");
        }

        /// <summary>Runs an external command as Revit does when its button is pressed; returns its result and message.</summary>
        public Result RunExternalCommand(IExternalCommand command, out string message)
        {
            message = string.Empty;
            // Revit shows the returned message to the user when a command fails; this stub only
            // hands it back through the out parameter, and the ElementSet it passes is always
            // empty.
            return command.Execute(new ExternalCommandData(UIApplication), ref message, new ElementSet());
        }

        internal void RegisterPane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (panes.Any(p => p.Id == id))
            {
                throw new Exceptions.ArgumentException("A pane with this id is already registered.");
            }

            panes.Add(new Pane(this, id, title, provider));
        }

        internal static Pane? FindPane(DockablePaneId id) => Current?.panes.FirstOrDefault(p => p.Id == id);

        /// <summary>Who subscribed to which application or UI event.</summary>
        public IEnumerable<string> DescribeEventHandlers()
        {
            static IEnumerable<string> Describe(string name, Delegate? handler) =>
                handler?.GetInvocationList().Select(d => $"{name} -> {d.Method.DeclaringType?.FullName}.{d.Method.Name}") ?? Enumerable.Empty<string>();

            return Application.ControlledApplication.DescribeSubscribers()
                .Concat(Describe(nameof(Idling), Idling))
                .Concat(Describe(nameof(ViewActivated), ViewActivated))
                .Concat(Describe(nameof(SelectionChanged), SelectionChanged))
                .Concat(Describe(nameof(DockableFrameVisibilityChanged), DockableFrameVisibilityChanged))
                .Concat(Describe(nameof(ThemeChanged), ThemeChanged));
        }

        public class Pane
        {
            private readonly RevitSession session;

            internal Pane(RevitSession session, DockablePaneId id, string title, IDockablePaneProvider provider)
            {
                this.session = session;
                Id = id;
                Title = title;
                Provider = provider;
            }

            public DockablePaneId Id { get; }
            public string Title { get; }
            public IDockablePaneProvider Provider { get; }
            public bool Shown { get; private set; } = true;
            public bool Exists => session.IsInitialized;

            internal void SetShown(bool shown)
            {
                if (Shown == shown)
                {
                    return;
                }

                Shown = shown;
                session.DockableFrameVisibilityChanged?.Invoke(session.UIApplication, new DockableFrameVisibilityChangedEventArgs(Id, shown));
            }
        }
    }

    /// <summary>The ribbon's tabs and panels, in creation order.</summary>
    public class Ribbon
    {
        private readonly List<string> tabs = new() { "Add-Ins" };
        private readonly List<RibbonPanel> panels = new();

        public IReadOnlyList<string> Tabs => tabs;
        public IEnumerable<RibbonPanel> PanelsOf(string tabName) => panels.Where(p => p.TabName == tabName);

        internal void CreateTab(string tabName)
        {
            if (tabs.Contains(tabName))
            {
                throw new Exceptions.ArgumentException($"The tab \"{tabName}\" already exists.");
            }

            tabs.Add(tabName);
        }

        internal RibbonPanel CreatePanel(string tabName, string panelName)
        {
            if (!tabs.Contains(tabName))
            {
                throw new Exceptions.ArgumentException($"The tab \"{tabName}\" does not exist.");
            }

            if (panels.Any(p => p.TabName == tabName && p.Name == panelName))
            {
                throw new Exceptions.ArgumentException($"The panel \"{panelName}\" already exists in tab \"{tabName}\".");
            }

            var panel = new RibbonPanel(tabName, panelName);
            panels.Add(panel);
            return panel;
        }
    }
}
