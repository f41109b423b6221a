// Stand-in for RhinoCommon's Rhino.UI panels and mouse callbacks (Panels, ShowPanelEventArgs, PanelEventArgs,
// MouseCallback, MouseCallbackEventArgs, MouseButton). A panel is a plug-in class the application creates when the
// panel is first opened; here that creation runs for real and its failure (no UI platform) is reported.
using System.Drawing;
using Rhino.Display;

namespace Rhino.UI
{
    public static partial class Panels
    {
        private static readonly Dictionary<Guid, (Type Type, string Caption, Icon? Icon, object? Instance)> Registered = new();
        private static readonly HashSet<Guid> Visible = new();

        public static void RegisterPanel(PlugIns.PlugIn plugIn, Type panelType, string caption, Icon? icon) =>
            Registered[panelType.GUID] = (panelType, caption, icon, null);

        public static bool IsPanelVisible(Type panelType) => Visible.Contains(panelType.GUID);

        /// <summary>
        /// Shows the panel: Show is raised with Show = true (once while docking, once fully shown), and the panel
        /// object is created on first use. An exception from the panel's constructor is written to the command line.
        /// </summary>
        public static void OpenPanel(Type panelType) => OpenPanel(panelType.GUID);

        public static void OpenPanel(Guid panelId)
        {
            if (!Registered.TryGetValue(panelId, out var panel) || !Visible.Add(panelId)) return;
            Show?.Invoke(null, new ShowPanelEventArgs(panelId, true));
            if (panel.Instance is null)
            {
                try
                {
                    Registered[panelId] = panel with { Instance = Activator.CreateInstance(panel.Type) };
                }
                catch (Exception exception)
                {
                    var inner = exception is System.Reflection.TargetInvocationException { InnerException: { } e } ? e : exception;
                    RhinoApp.WriteLine($"Panel \"{panel.Caption}\" could not be created here: {inner.GetType().Name}: {inner.Message}");
                }
            }
            Show?.Invoke(null, new ShowPanelEventArgs(panelId, true));
        }

        public static void ClosePanel(Type panelType) => ClosePanel(panelType.GUID);

        public static void ClosePanel(Guid panelId)
        {
            if (!Visible.Remove(panelId)) return;
            Show?.Invoke(null, new ShowPanelEventArgs(panelId, false));
            Closed?.Invoke(null, new PanelEventArgs(panelId));
        }

        public static event EventHandler<ShowPanelEventArgs>? Show;
        public static event EventHandler<PanelEventArgs>? Closed;
    }

    public partial class PanelEventArgs : EventArgs
    {
        internal PanelEventArgs(Guid panelId) { PanelId = panelId; }

        public Guid PanelId { get; }
    }

    public partial class ShowPanelEventArgs : PanelEventArgs
    {
        internal ShowPanelEventArgs(Guid panelId, bool show) : base(panelId) { Show = show; }

        public bool Show { get; }
    }

    public enum MouseButton { Left = 1 }

    /// <summary>Would get the view mouse events while enabled; the stand-in has no mouse, so none come.</summary>
    public abstract partial class MouseCallback
    {
        public bool Enabled { get; set; }

        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }
    }

    public partial class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs(RhinoView view, MouseButton button, System.Drawing.Point viewportPoint)
        {
            View = view;
            MouseButton = button;
            ViewportPoint = viewportPoint;
        }

        public RhinoView View { get; }
        public MouseButton MouseButton { get; }
        public System.Drawing.Point ViewportPoint { get; }
        public bool Cancel { get; set; }
    }
}
