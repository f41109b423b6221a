// Part of the Revit API stand-in (RevitAPIUI), not of Revit's API: one running "Revit" for a host program or a test.
// It owns the application, the UI application objects, the ribbon, dockable panes, UI events and the queue of raised
// external events, and does what Revit's UI would do: open/activate/close documents, activate views, select, idle.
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
        private static readonly Queue<TaskDialogResult> TaskDialogAnswers = new();
        private static readonly Queue<(ElementId Element, XYZ Point)> Picks = new();
        private readonly List<ExternalEvent> pendingEvents = new();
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
        public List<string> PostedCommands { get; } = new();
        public int PendingExternalEventCount
        {
            get
            {
                lock (pendingEvents)
                {
                    return pendingEvents.Count;
                }
            }
        }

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

        internal static RevitSession Of(Application application) =>
            Find(application) ?? throw new Exceptions.ArgumentException("The application does not belong to a running session.");

        /// <summary>Start-up is over: ApplicationInitialized is raised and registered panes come to exist.</summary>
        public void Initialize()
        {
            IsInitialized = true;
            Application.ControlledApplication.RaiseApplicationInitialized();
        }

        /// <summary>One idle moment: Idling is raised, then the external events raised before it run.</summary>
        public int Idle()
        {
            Idling?.Invoke(UIApplication, new IdlingEventArgs());
            List<ExternalEvent> toRun;
            lock (pendingEvents)
            {
                toRun = pendingEvents.ToList();
                pendingEvents.Clear();
            }

            foreach (var externalEvent in toRun)
            {
                externalEvent.Run(UIApplication);
            }

            return toRun.Count;
        }

        internal static void Enqueue(ExternalEvent externalEvent)
        {
            var session = Current ?? throw new Exceptions.InvalidOperationException("No session is running.");
            lock (session.pendingEvents)
            {
                session.pendingEvents.Add(externalEvent);
            }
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

        /// <summary>Closes the active document (DocumentClosing/Closed) and activates the next open one, if any.</summary>
        public bool CloseActiveDocument()
        {
            if (ActiveUIDocument is not { } active)
            {
                return false;
            }

            uiDocuments.Remove(active);
            ActiveUIDocument = null;
            active.Document.Close(false);
            if (uiDocuments.LastOrDefault() is { } next && next.Document.ActiveView is { } view)
            {
                ActivateView(next, view);
            }

            return true;
        }

        internal void ActivateView(UIDocument uiDocument, View view)
        {
            ActiveUIDocument = uiDocument;
            uiDocument.Document.ActiveView = view;
            ViewActivated?.Invoke(UIApplication, new ViewActivatedEventArgs(uiDocument.Document, view));
        }

        /// <summary>Makes a view of the active document active, raising ViewActivated.</summary>
        public void ActivateView(View view)
        {
            var uiDocument = ActiveUIDocument ?? throw new Exceptions.InvalidOperationException("No document is open.");
            ActivateView(uiDocument, view);
        }

        internal void RaiseSelectionChanged(Document document, IEnumerable<ElementId> selected) =>
            SelectionChanged?.Invoke(UIApplication, new SelectionChangedEventArgs(document, selected));

        internal void PostCommand(RevitCommandId commandId)
        {
            PostedCommands.Add(commandId.Name);
            Output.WriteLine($"[Revit] command posted: {commandId.Name}");
        }

        /// <summary>Runs an external command as Revit does when its button is pressed; returns its result and message.</summary>
        public Result RunExternalCommand(IExternalCommand command, out string message)
        {
            message = string.Empty;
            return command.Execute(new ExternalCommandData(UIApplication), ref message, new ElementSet());
        }

        /// <summary>Asks a command's availability class whether its button is enabled now.</summary>
        public bool IsCommandAvailable(IExternalCommandAvailability availability)
        {
            var categories = new CategorySet();
            if (ActiveUIDocument is { } active)
            {
                foreach (var category in active.Selection.GetElementIds().Select(id => active.Document.GetElement(id)?.Category).OfType<Category>().Distinct())
                {
                    categories.Insert(category);
                }
            }

            return availability.IsCommandAvailable(UIApplication, categories);
        }

        /// <summary>The answer the next task dialog gives instead of its default button.</summary>
        public static void AnswerNextTaskDialog(TaskDialogResult answer)
        {
            lock (TaskDialogAnswers)
            {
                TaskDialogAnswers.Enqueue(answer);
            }
        }

        /// <summary>What the user picks at the next pick prompt: a point (feet) on an element.</summary>
        public static void PickNext(ElementId element, XYZ point)
        {
            lock (Picks)
            {
                Picks.Enqueue((element, point));
            }
        }

        internal static (ElementId Element, XYZ Point)? TakePick()
        {
            lock (Picks)
            {
                return Picks.Count > 0 ? Picks.Dequeue() : null;
            }
        }

        internal static TaskDialogResult? TakeTaskDialogAnswer()
        {
            lock (TaskDialogAnswers)
            {
                return TaskDialogAnswers.Count > 0 ? TaskDialogAnswers.Dequeue() : null;
            }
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
        public IEnumerable<PushButton> Buttons => panels.SelectMany(p => p.GetItems()).OfType<PushButton>();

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
