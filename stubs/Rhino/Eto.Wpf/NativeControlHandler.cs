// Stand-in for Eto.Wpf's Eto.Wpf.Forms.Controls.NativeControlHandler (an Eto control handler around a WPF element), for
// the build only: the Rhino plug-in's panel (ZalsavexPanel.GetContent) names it. Rhino ships the real one; here WPF
// can't run, so the panel's content is never made and nothing of this class runs.
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Wpf.Forms.Controls
{
    public class NativeControlHandler : Control.IHandler
    {
        /// <summary>
        /// Every member throws PlatformNotSupportedException, where Eto.Wpf's handler hosts the
        /// given WPF element as an Eto control.
        /// </summary>
        public NativeControlHandler(System.Windows.FrameworkElement nativeControl) => throw new PlatformNotSupportedException();

        public Widget Widget { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public string ID { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public IntPtr NativeHandle => throw new PlatformNotSupportedException();
        public Color BackgroundColor { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public Size Size { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public int Width { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public int Height { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public bool Enabled { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public bool Visible { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public bool HasFocus => throw new PlatformNotSupportedException();
        public Eto.Drawing.Point Location => throw new PlatformNotSupportedException();
        public string ToolTip { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public Cursor Cursor { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public int TabIndex { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public bool TabStop { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public IEnumerable<Control> VisualControls => throw new PlatformNotSupportedException();
        public bool AllowDrop { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }
        public IEnumerable<string> SupportedPlatformCommands => throw new PlatformNotSupportedException();
        public bool IsMouseCaptured => throw new PlatformNotSupportedException();
        public ContextMenu ContextMenu { get => throw new PlatformNotSupportedException(); set => throw new PlatformNotSupportedException(); }

        public void Initialize() => throw new PlatformNotSupportedException();
        public void HandleEvent(string id, bool defaultEvent = false) => throw new PlatformNotSupportedException();
        public void Invalidate(bool invalidateChildren) => throw new PlatformNotSupportedException();
        public void Invalidate(Rectangle rect, bool invalidateChildren) => throw new PlatformNotSupportedException();
        public void SuspendLayout() => throw new PlatformNotSupportedException();
        public void ResumeLayout() => throw new PlatformNotSupportedException();
        public void UpdateLayout() => throw new PlatformNotSupportedException();
        public void Focus() => throw new PlatformNotSupportedException();
        public void OnPreLoad(EventArgs e) => throw new PlatformNotSupportedException();
        public void OnLoad(EventArgs e) => throw new PlatformNotSupportedException();
        public void OnLoadComplete(EventArgs e) => throw new PlatformNotSupportedException();
        public void OnUnLoad(EventArgs e) => throw new PlatformNotSupportedException();
        public void SetParent(Container oldParent, Container newParent) => throw new PlatformNotSupportedException();
        public void MapPlatformCommand(string systemCommand, Command command) => throw new PlatformNotSupportedException();
        public PointF PointFromScreen(PointF point) => throw new PlatformNotSupportedException();
        public PointF PointToScreen(PointF point) => throw new PlatformNotSupportedException();
        public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) => throw new PlatformNotSupportedException();
        public Window GetNativeParentWindow() => throw new PlatformNotSupportedException();
        public SizeF GetPreferredSize(SizeF availableSize) => throw new PlatformNotSupportedException();
        public bool CaptureMouse() => throw new PlatformNotSupportedException();
        public void ReleaseMouseCapture() => throw new PlatformNotSupportedException();
        public void AddGesture(Gesture gesture) => throw new PlatformNotSupportedException();
        public void RemoveGesture(Gesture gesture) => throw new PlatformNotSupportedException();
        public void ClearGestures() => throw new PlatformNotSupportedException();
    }
}
