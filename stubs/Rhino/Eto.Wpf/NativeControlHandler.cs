// Stand-in for Eto.Wpf's Eto.Wpf.Forms.Controls.NativeControlHandler: an Eto control handler around a WPF element.
// Its size is the element's; the rest is kept as plain state (nothing shows here, and the WPF run-time stand-in keeps
// no visibility, enabled state or focus).
using System.Windows;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Wpf.Forms.Controls
{
    public partial class NativeControlHandler : Control.IHandler
    {
        private readonly List<Gesture> gestures = [];

        public NativeControlHandler(FrameworkElement nativeControl) { Control = nativeControl; }

        public FrameworkElement Control { get; }
        public Widget Widget { get; set; } = null!;
        public string ID { get; set; } = string.Empty;
        public IntPtr NativeHandle => IntPtr.Zero;
        public Eto.Drawing.Color BackgroundColor { get; set; }
        public Eto.Drawing.Size Size { get => new(Width, Height); set { Width = value.Width; Height = value.Height; } }
        public int Width { get => (int)Control.Width; set => Control.Width = value; }
        public int Height { get => (int)Control.Height; set => Control.Height = value; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public bool HasFocus { get; private set; }
        public Eto.Drawing.Point Location { get; set; }
        public string ToolTip { get; set; } = string.Empty;
        public Cursor Cursor { get; set; } = null!;
        public int TabIndex { get; set; }
        public bool TabStop { get; set; }
        public IEnumerable<Eto.Forms.Control> VisualControls => [];
        public bool AllowDrop { get; set; }
        public IEnumerable<string> SupportedPlatformCommands => [];
        public bool IsMouseCaptured { get; private set; }
        public ContextMenu ContextMenu { get; set; } = null!;
        public Container? Parent { get; private set; }

        public void Initialize() { }
        public void HandleEvent(string id, bool defaultEvent = false) { }
        public void Invalidate(bool invalidateChildren) { }
        public void Invalidate(Eto.Drawing.Rectangle rect, bool invalidateChildren) { }
        public void SuspendLayout() { }
        public void ResumeLayout() { }
        public void UpdateLayout() { }
        public void Focus() => HasFocus = true;
        public void OnPreLoad(EventArgs e) { }
        public void OnLoad(EventArgs e) { }
        public void OnLoadComplete(EventArgs e) { }
        public void OnUnLoad(EventArgs e) { }
        public void SetParent(Container oldParent, Container newParent) => Parent = newParent;
        public void MapPlatformCommand(string systemCommand, Command command) { }
        public PointF PointFromScreen(PointF point) => new(point.X - Location.X, point.Y - Location.Y);
        public PointF PointToScreen(PointF point) => new(point.X + Location.X, point.Y + Location.Y);
        public void DoDragDrop(Eto.Forms.DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) { }
        public Eto.Forms.Window GetNativeParentWindow() => null!;
        public SizeF GetPreferredSize(SizeF availableSize) => new(Width, Height);
        public bool CaptureMouse() => IsMouseCaptured = true;
        public void ReleaseMouseCapture() => IsMouseCaptured = false;
        public void AddGesture(Gesture gesture) => gestures.Add(gesture);
        public void RemoveGesture(Gesture gesture) => gestures.Remove(gesture);
        public void ClearGestures() => gestures.Clear();
    }
}
