// Stand-in for Revit's UI API (RevitAPIUI): the UI application objects, add-in interfaces and command data.
// Both UI application objects are views over one StandIn.RevitSession, which holds the ribbon, panes, UI events and
// pending external events. Written from the add-in's calls only.
using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.StandIn;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; }
    }

    /// <summary>The application as an add-in sees it while starting up.</summary>
    public class UIControlledApplication
    {
        // The running UI application, kept privately as add-in toolkits expect to find it (by reflection, by its type).
        private readonly UIApplication uiApplication;

        internal UIControlledApplication(RevitSession session, UIApplication uiApplication)
        {
            Session = session;
            this.uiApplication = uiApplication;
        }

        internal RevitSession Session { get; }
        public ControlledApplication ControlledApplication => Session.Application.ControlledApplication;
        public bool IsLateAddinLoading => Session.IsLateAddinLoading;
        public IntPtr MainWindowHandle => IntPtr.Zero;

        public event EventHandler<DockableFrameVisibilityChangedEventArgs> DockableFrameVisibilityChanged
        {
            add => Session.DockableFrameVisibilityChanged += value;
            remove => Session.DockableFrameVisibilityChanged -= value;
        }

        public event EventHandler<ThemeChangedEventArgs> ThemeChanged
        {
            add => Session.ThemeChanged += value;
            remove => Session.ThemeChanged -= value;
        }

        public void CreateRibbonTab(string tabName) => Session.Ribbon.CreateTab(tabName);

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) => Session.Ribbon.CreatePanel(tabName, panelName);

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) => Session.RegisterPane(id, title, provider);
    }

    /// <summary>The running UI application: the active UI document and the UI events.</summary>
    public class UIApplication
    {
        internal UIApplication(RevitSession session)
        {
            Session = session;
        }

        internal RevitSession Session { get; }
        public Application Application => Session.Application;
        public UIDocument? ActiveUIDocument => Session.ActiveUIDocument;
        public IntPtr MainWindowHandle => IntPtr.Zero;

        public event EventHandler<IdlingEventArgs> Idling
        {
            add => Session.Idling += value;
            remove => Session.Idling -= value;
        }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add => Session.ViewActivated += value;
            remove => Session.ViewActivated -= value;
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged
        {
            add => Session.SelectionChanged += value;
            remove => Session.SelectionChanged -= value;
        }

        /// <summary>Opens a document file of the stand-in's format and makes it the active UI document.</summary>
        public UIDocument OpenAndActivateDocument(string fileName) => Session.OpenAndActivate(fileName);

        /// <summary>Queues a command; the stand-in runs only commands of add-ins (by the host) and records built-in ones.</summary>
        public void PostCommand(RevitCommandId commandId) => Session.PostCommand(commandId);
    }

    public enum PostableCommand
    {
        Print = 1,
    }

    public class RevitCommandId
    {
        private RevitCommandId(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand) => new RevitCommandId(postableCommand.ToString());
    }
}
