/*
 * A borderless, non-resizable WPF window that shows the Windows Forms content of a message box
 * view inside a WindowsFormsHost. The constructor wires in the view and sets the styling.
 * ShowDialog and Show both go through a private Show, which sets the owner to the host's main
 * window or the active window, centers the window once its handle exists, nudges the hosted
 * control's layout after the first render, and keeps memory-usage reporting on until Closed. The
 * host size is kept in device-independent units by dividing the content's pixel size by its DPI
 * scale. CloseOk and CloseCancel set DialogResult only when the window was shown as a dialog.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Interop;
using Zalsavex.Plugin.Core.Win32;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.Views;
using Zalsavex.Plugin.UI.ViewModels;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.UI
{
    /// <summary>
    ///     A modal window that hosts the message box view.
    /// </summary>
    public class MessageBox : Window
    {
        /// <summary>
        /// The view's content becomes the host's child, and its SizeChanged stays subscribed here
        /// until the window closes.
        /// </summary>
        private readonly MessageBoxView messageBoxView;

        private readonly IHostWindow hostWindow;
        private readonly WindowsFormsHost formsHost;
        private readonly ILogger logger;

        public MessageBoxViewModel DataContext => messageBoxView.DataContext;
        /// <summary>
        /// Owner handle saved by Show and read once by OnSourceInitializedForCentering. Zero means
        /// there is nothing to center on.
        /// </summary>
        private IntPtr centerOnOwnerHwnd = IntPtr.Zero;
        /// <summary>
        /// Set only on the ShowDialog path. WPF throws when DialogResult is assigned on a window
        /// that was not shown as a dialog, so both close methods check this flag first.
        /// </summary>
        private bool isModal;

        public MessageBox(MessageBoxView messageBoxView, string title, IHostWindow hostWindow, ILogger logger)
        {
            this.logger = logger;
            logger.LogTrace("Show modal {Title}, thread ID {Id}.", title,
                System.Environment.CurrentManagedThreadId);

            this.messageBoxView = messageBoxView;
            this.hostWindow = hostWindow;
            // Replaces any earlier callback on the view with one that only logs.
            this.messageBoxView.WepAppLoadedAction = () =>
            {
                logger.LogTrace("WepAppLoadedAction, thread ID {Id}.", System.Environment.CurrentManagedThreadId);
            };

            // The host starts at the view's default size. After that, OnContentSizeChanged keeps
            // it in step with the content.
            formsHost = new WindowsFormsHost
            {
                Child = this.messageBoxView.Content,
                Width = MessageBoxView.Size.Width,
                Height = MessageBoxView.Size.Height
            };

            Content = formsHost;
            this.messageBoxView.NotifyHostAttached();
            this.messageBoxView.Content.SizeChanged += OnContentSizeChanged;
            try
            {
                // BitmapCacheOption.OnLoad decodes the whole image right away, so the stream can
                // be disposed as soon as the block ends. A failure here is only logged, and the
                // window opens without an icon.
                using (var stream = new System.IO.MemoryStream(Plugin.Resources.Icons.zalsavexIcon))
                {
                    Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
                        stream,
                        System.Windows.Media.Imaging.BitmapCreateOptions.None,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Unable to create modal window icon.");
            }

            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            Title = title;
            // Manual placement lets TryCenterOnNativeOwner set Left and Top. Show switches to
            // CenterScreen when no owner handle can be found.
            WindowStartupLocation = WindowStartupLocation.Manual;
            WindowStyle = WindowStyle.None;
            // A zero caption height, glass frame and resize border give a frameless window with
            // 24-unit rounded corners and no system caption area.
            System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome
            {
                CornerRadius = new CornerRadius(24),
                CaptionHeight = 0,
                GlassFrameThickness = new Thickness(0),
                UseAeroCaptionButtons = false,
                ResizeBorderThickness = new Thickness(0),
                NonClientFrameEdges = System.Windows.Shell.NonClientFrameEdges.None
            });
        }

        public void CloseCancel()
        {
            if (isModal)
            {
                DialogResult = false;
            }
            Close();
        }

        public void CloseOk()
        {
            if (isModal)
            {
                DialogResult = true;
            }
            Close();
        }

        /// <summary>
        /// Shows modally through the shared setup in Show. An exception thrown while showing is
        /// logged and returned as false instead of being rethrown.
        /// </summary>
        public bool? ShowDialog()
        {
            return Show(() =>
            {
                try
                {
                    isModal = true;
                    return base.ShowDialog();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to show modal '{Title}'.", Title);
                    return false;
                }
            });
        }

        /// <summary>
        /// Shows modelessly through the same setup. The lambda returns null because a modeless
        /// window has no result.
        /// </summary>
        public void Show()
        {
            Show(() =>
            {
                try
                {
                    base.Show();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to show modal '{Title}'.", Title);
                }

                return null;
            });
        }

        /// <summary>
        /// Takes the size in content pixels. ApplyHostedContentSize is also called directly, so the
        /// host is updated even when SizeChanged does not fire.
        /// </summary>
        public void SetClientSize(System.Drawing.Size contentSize)
        {
            messageBoxView.Content.Size = contentSize;
            ApplyHostedContentSize();
        }

        /// <summary>
        /// Prepares the owner and the one-time event hooks, then runs the given show routine. The
        /// owner comes from the host's main window, then from the active window, and if both are
        /// missing the window is centered on the screen.
        /// </summary>
        private bool? Show(Func<bool?> showImplementation)
        {
            logger.LogTrace("ShowDialog, thread ID {Id}.", System.Environment.CurrentManagedThreadId);

            // Undoes both the size tracking added in the constructor and the memory-usage
            // activation made on the next line.
            Closed += (_, _) =>
            {
                messageBoxView.Content.SizeChanged -= OnContentSizeChanged;
                messageBoxView.SetMemoryUsageActive(false);
            };
            messageBoxView.SetMemoryUsageActive(true);
            var mainWindowHandle = hostWindow.GetMainWindowHandle();
            if (mainWindowHandle == IntPtr.Zero)
            {
                logger.LogError("Main window handle is not available. Fallback to active window.");
                mainWindowHandle = NativeMethods.GetActiveWindow();
            }

            if (mainWindowHandle == IntPtr.Zero)
            {
                logger.LogCritical("Unable to set owner for modal.");
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            else
            {
                // A minimized owner is restored first, because a minimized window's rectangle is
                // off-screen and would give a useless center point.
                if (NativeMethods.IsIconic(mainWindowHandle))
                {
                    NativeMethods.ShowWindow(mainWindowHandle, NativeMethods.ShowWindowFlags.Restore);
                }

                // The interop helper is needed because the owner is a native handle, not a WPF
                // Window.
                new WindowInteropHelper(this).Owner = mainWindowHandle;
                centerOnOwnerHwnd = mainWindowHandle;
                SourceInitialized += OnSourceInitializedForCentering;
            }

            ContentRendered += OnContentRenderedInvalidateHostedLayout;

            return showImplementation();
        }

        private void OnContentSizeChanged(object sender, EventArgs e)
        {
            ApplyHostedContentSize();
        }

        /// <summary>
        /// Converts the content's pixel size to DIPs. For example, 600×400 px at a DPI scale of 1.5
        /// gives a host of 400×266.67. If the control has no handle yet, or the scale is not
        /// positive, a scale of 1.0 is used. Calls from other threads are marshalled synchronously
        /// to the window's dispatcher.
        /// </summary>
        private void ApplyHostedContentSize()
        {
            void Update()
            {
                var handle = messageBoxView.Content.IsHandleCreated ? messageBoxView.Content.Handle : IntPtr.Zero;
                var dpiScale = handle != IntPtr.Zero ? NativeMethods.GetDpiScale(handle) : 1.0;
                if (dpiScale <= 0)
                {
                    dpiScale = 1.0;
                }

                formsHost.Width = messageBoxView.Content.Width / dpiScale;
                formsHost.Height = messageBoxView.Content.Height / dpiScale;
            }

            if (Dispatcher.CheckAccess())
            {
                Update();
            }
            else
            {
                Dispatcher.Invoke(Update);
            }
        }

        /// <summary>
        /// Unsubscribes and clears the saved handle so centering happens only once. By
        /// SourceInitialized the window handle exists, so its DPI can be read.
        /// </summary>
        private void OnSourceInitializedForCentering(object sender, EventArgs e)
        {
            SourceInitialized -= OnSourceInitializedForCentering;
            var ownerHwnd = centerOnOwnerHwnd;
            centerOnOwnerHwnd = IntPtr.Zero;
            if (ownerHwnd == IntPtr.Zero)
            {
                return;
            }

            TryCenterOnNativeOwner(ownerHwnd);
        }

        private void OnContentRenderedInvalidateHostedLayout(object sender, EventArgs e)
        {
            ContentRendered -= OnContentRenderedInvalidateHostedLayout;
            InvalidateHostedWebViewPresentation();
            messageBoxView.FocusBrowser();
            messageBoxView.FocusInputIfEnabled();
        }

        /// <summary>
        /// Invalidates and lays out the host synchronously. It then nudges the hosted control
        /// twice: once at Loaded priority, and once more at Render priority from a call queued by
        /// the first nudge.
        /// </summary>
        private void InvalidateHostedWebViewPresentation()
        {
            formsHost.InvalidateMeasure();
            formsHost.InvalidateArrange();
            InvalidateVisual();
            formsHost.UpdateLayout();

            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                NudgeWebViewControlLayout();
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(NudgeWebViewControlLayout));
            }));
        }

        /// <summary>
        /// Runs on the control's own UI thread and checks for disposal again after marshalling.
        /// Growing the width by one pixel and restoring it forces the control to lay out again.
        /// Sizes of 1 px or smaller are left alone.
        /// </summary>
        private void NudgeWebViewControlLayout()
        {
            var webView = messageBoxView.Content;
            if (webView.IsDisposed)
            {
                return;
            }

            if (webView.InvokeRequired)
            {
                webView.BeginInvoke((Action)(() => NudgeWebViewControlLayout()));
                return;
            }

            if (webView.IsDisposed)
            {
                return;
            }
            webView.Invalidate(true);
            webView.Update();
            var currentSize = webView.Size;
            if (currentSize.Width > 1 && currentSize.Height > 1)
            {
                webView.Size = new System.Drawing.Size(currentSize.Width + 1, currentSize.Height);
                webView.Size = currentSize;
            }
        }

        /// <summary>
        /// Works in physical pixels and then converts back with the child's scale. The owner's
        /// scale is used only when the child has no handle yet. Example: an owner at left 100 and
        /// 1920 px wide, with a 400-DIP host at scale 1.5, gives a 600 px child. The target left is
        /// 100 + (1920 − 600) / 2 = 760 px, so Left = 760 / 1.5 ≈ 506.67.
        /// </summary>
        private bool TryCenterOnNativeOwner(IntPtr ownerHwnd)
        {
            if (ownerHwnd == IntPtr.Zero)
                return false;

            if (!NativeMethods.GetWindowRect(ownerHwnd, out NativeMethods.RECT ownerRect))
                return false;

            var ownerDpiScale = NativeMethods.GetDpiScale(ownerHwnd);
            if (ownerDpiScale <= 0)
            {
                ownerDpiScale = 1;
            }

            var childHwnd = new WindowInteropHelper(this).Handle;
            var childDpiScale = childHwnd != IntPtr.Zero ? NativeMethods.GetDpiScale(childHwnd) : ownerDpiScale;
            if (childDpiScale <= 0)
            {
                childDpiScale = 1;
            }

            var windowSize = new System.Windows.Size(
                formsHost.Width,
                formsHost.Height);
            var childWidthPx = windowSize.Width * childDpiScale;
            var childHeightPx = windowSize.Height * childDpiScale;

            var ownerLeftPx = ownerRect.Left;
            var ownerTopPx = ownerRect.Top;
            var ownerWidthPx = ownerRect.Right - ownerRect.Left;
            var ownerHeightPx = ownerRect.Bottom - ownerRect.Top;

            // Centering can give a negative offset when the child is larger than the owner. It is
            // not clamped.
            var targetLeftPx = ownerLeftPx + (ownerWidthPx - childWidthPx) / 2.0;
            var targetTopPx = ownerTopPx + (ownerHeightPx - childHeightPx) / 2.0;

            Left = targetLeftPx / childDpiScale;
            Top = targetTopPx / childDpiScale;

            return true;
        }
    }
}
