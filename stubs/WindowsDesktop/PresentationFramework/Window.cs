// Stand-in for WPF's Window (PresentationFramework, System.Windows): no window can open here. Show and ShowDialog say
// on the console which window would have opened; a dialog ends as one closed without an answer (DialogResult unset,
// ShowDialog false), and Closing/Closed are raised as for any closed window.
using System.ComponentModel;
using System.Windows.Media;

namespace System.Windows
{
    public enum ResizeMode
    {
        NoResize = 0,
        CanMinimize = 1,
        CanResize = 2,
    }

    public enum WindowStartupLocation
    {
        Manual = 0,
        CenterScreen = 1,
        CenterOwner = 2,
    }

    public enum WindowStyle
    {
        None = 0,
        SingleBorderWindow = 1,
    }

    public class Window : Controls.ContentControl
    {
        public string Title { get; set; } = string.Empty;

        public ImageSource? Icon { get; set; }

        public ResizeMode ResizeMode { get; set; } = ResizeMode.CanResize;

        public SizeToContent SizeToContent { get; set; }

        public WindowStartupLocation WindowStartupLocation { get; set; }

        public WindowStyle WindowStyle { get; set; } = WindowStyle.SingleBorderWindow;

        /// <summary>Never raised: no window source is made here.</summary>
        public event EventHandler? SourceInitialized { add { } remove { } }

        /// <summary>Never raised: nothing is rendered here.</summary>
        public event EventHandler? ContentRendered { add { } remove { } }

        public bool? DialogResult { get; set; }

        internal Shell.WindowChrome? Chrome { get; set; }

        public event CancelEventHandler? Closing;

        public event EventHandler? Closed;

        public void Show() => Console.WriteLine($"[WPF] window \"{Title}\" ({GetType().FullName}) can't be shown here.");

        public bool? ShowDialog()
        {
            Console.WriteLine($"[WPF] dialog \"{Title}\" ({GetType().FullName}) can't be shown here: closed without an answer.");
            Close();
            return DialogResult ?? false;
        }

        public void Close()
        {
            var closing = new CancelEventArgs();
            Closing?.Invoke(this, closing);
            if (!closing.Cancel)
            {
                Closed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

namespace System.Windows.Shell
{
    public enum NonClientFrameEdges
    {
        None = 0,
    }

    /// <summary>A window's custom frame; kept on the window, nothing is drawn.</summary>
    public class WindowChrome : Freezable
    {
        public CornerRadius CornerRadius { get; set; }
        public double CaptionHeight { get; set; }
        public Thickness GlassFrameThickness { get; set; }
        public bool UseAeroCaptionButtons { get; set; }
        public Thickness ResizeBorderThickness { get; set; }
        public NonClientFrameEdges NonClientFrameEdges { get; set; }

        public static void SetWindowChrome(Window window, WindowChrome chrome) => window.Chrome = chrome;
    }
}

namespace System.Windows.Interop
{
    /// <summary>A window's native handle: none here, since no window is made.</summary>
    public sealed class WindowInteropHelper
    {
        public WindowInteropHelper(Window window)
        {
        }

        public IntPtr Handle => IntPtr.Zero;

        public IntPtr Owner { get; set; }
    }
}
