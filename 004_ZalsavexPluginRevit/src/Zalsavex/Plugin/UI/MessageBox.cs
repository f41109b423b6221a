/*
 * Shows a borderless WPF window that hosts the shared view's WinForms content through a
 * WindowsFormsHost, either modally or modelessly. The host starts at MessageBoxView.Size and then
 * follows the content's pixel size divided by its DPI scale, through SizeChanged and
 * SetClientSize. ShowDialog and Show both run the private Show. It attaches cleanup on Closed and
 * picks an owner handle. It leaves centering to SourceInitialized and a layout nudge plus focus to
 * ContentRendered. CloseOk and CloseCancel set DialogResult only after ShowDialog, because WPF
 * throws when DialogResult is set on a window that was not shown as a dialog.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Win32;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.Utilities;
using Zalsavex.Plugin.UI.Views;
using Size = System.Drawing.Size;
using WF = System.Windows.Forms;
using WinFormsHost = System.Windows.Forms.Integration.WindowsFormsHost;

namespace Zalsavex.Plugin.UI;

public class MessageBox : Window
{
    private readonly MessageBoxView messageBoxView;
    private readonly IHostWindow hostWindow;
    private readonly WinFormsHost formsHost;
    private readonly ILogger logger;
    public ViewModels.MessageBoxViewModel DataContext => messageBoxView.DataContext;
    /// <summary>
    /// Owner handle saved by Show for OnSourceInitializedForCentering, which reads it and sets it
    /// back to zero; zero means no centering is pending.
    /// </summary>
    private nint centerOnOwnerHwnd = IntPtr.Zero;
    private bool isModal;

    public MessageBox(MessageBoxView messageBoxView, string title, IHostWindow hostWindow, ILogger logger)
    {
        this.logger = logger;

        logger.LogTrace("Show modal {Title}, thread ID {Id}.", title, Environment.CurrentManagedThreadId);
        this.messageBoxView = messageBoxView;
        this.hostWindow = hostWindow;

        // Replaces any callback that an earlier window left on the shared view with one that only
        // logs the thread.
        this.messageBoxView.WepAppLoadedAction = () =>
        {
            logger.LogTrace("WepAppLoadedAction, thread ID {Id}.", Environment.CurrentManagedThreadId);
        };

        // Initial host size in WPF units; ApplyHostedContentSize later overwrites it from the
        // content's actual size.
        this.formsHost = new WinFormsHost
        {
            Child = this.messageBoxView.Content,
            Width = MessageBoxView.Size.Width,
            Height = MessageBoxView.Size.Height
        };
        Content = this.formsHost;
        this.messageBoxView.NotifyHostAttached();
        // The Closed handler attached in Show removes this subscription, since the view outlives
        // this window.
        this.messageBoxView.Content.SizeChanged += this.OnContentSizeChanged;
        try
        {
            // OnLoad decodes the whole image before the using block disposes the stream; a decode
            // failure is only logged, and the window keeps the default icon.
            using (var stream = new MemoryStream(Icons.zalsavexIcon))
            {
                Icon = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Unable to create modal window icon.");
        }
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Title = title;
        // Manual placement lets TryCenterOnNativeOwner set Left and Top; Show switches to
        // CenterScreen when no owner handle is found.
        WindowStartupLocation = WindowStartupLocation.Manual;
        WindowStyle = WindowStyle.None;

        // A zero caption height and a zero resize border leave no drag area and no resize edges;
        // only the 24-unit rounded corners come from the chrome.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CornerRadius = new CornerRadius(24),
            CaptionHeight = 0.0d,
            GlassFrameThickness = new Thickness(0.0d),
            UseAeroCaptionButtons = false,
            ResizeBorderThickness = new Thickness(0.0d),
            NonClientFrameEdges = NonClientFrameEdges.None
        });
    }
    public void CloseCancel()
    {
        if (this.isModal)
        {
            DialogResult = false;
        }
        Close();
    }

    public void CloseOk()
    {
        if (this.isModal)
        {
            DialogResult = true;
        }
        Close();
    }
    /// <summary>
    /// Displays a modal message box.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="MessageBox.ShowDialog"/> is called by the main Revit process, the modal window is placed on the main Revit window.
    /// </para>
    /// <para>
    /// If <see cref="MessageBox.ShowDialog"/> is called by a thread <em>other than the main Revit process</em>, causing the window to be processed on
    /// that thread via <see cref="System.Windows.Threading.Dispatcher.Invoke(System.Action)"/>, then the window still appears placed over the main Revit
    /// window. But there is no interaction between the two - they can each be given focus independent of the other. (Besides resorting to
    /// <a href="https://learn.microsoft.com/en-us/archive/blogs/dsui/how-to-create-the-appearance-of-a-modal-dialog-using-a-transparent-modal-overlay-and-two-separate-windows">this black window trick</a>
    /// ... which causes problems with Revit.
    /// </para>
    /// <para>
    /// These apparent problems when calling <see cref="MessageBox.ShowDialog"/> on the a non-Revit process seems to be a limitation in WPF and
    /// <see cref="System.Windows.Interop.WindowInteropHelper.Owner"/> being assigned to <see cref="System.Windows.Application.MainWindow"/>
    /// </para>
    /// </remarks>
    public bool? ShowDialog()
    {
        return Show(() =>
        {
            try
            {
                // Flagged before the modal loop starts, so button clicks during it set
                // DialogResult; a failure to show is logged and reported as false.
                this.isModal = true;
                return base.ShowDialog();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to show modal '{Title}'.", Title);
            }
            return false;
        });
    }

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

    public void SetClientSize(Size contentSize)
    {
        // The content size is in device pixels. Calling ApplyHostedContentSize directly resyncs
        // the host even when the size is unchanged and SizeChanged does not fire. For example, 520
        // by 300 at a scale of 1.5 gives a host of about 346.7 by 200.
        this.messageBoxView.Content.Size = contentSize;
        this.ApplyHostedContentSize();
    }

    private bool? Show(Func<bool?> showImplementation)
    {
        logger.LogTrace("ShowDialog, thread ID {Id}.", Environment.CurrentManagedThreadId);
        // A new Closed handler is attached each time Show runs; it detaches SizeChanged and turns
        // memory-usage tracking back off, matching the call below.
        Closed += (_, _) =>
        {
            this.messageBoxView.Content.SizeChanged -= this.OnContentSizeChanged;
            this.messageBoxView.SetMemoryUsageActive(false);
        };
        this.messageBoxView.SetMemoryUsageActive(true);

        // Owner lookup order is the host's main window handle, then the thread's active window,
        // then no owner with screen centering.
        nint ownerHwnd = this.hostWindow.GetMainWindowHandle();
        if (ownerHwnd == IntPtr.Zero)
        {
            logger.LogError("Main window handle is not available. Fallback to active window.");
            ownerHwnd = NativeMethods.GetActiveWindow();
        }

        if (ownerHwnd == IntPtr.Zero)
        {
            logger.LogCritical("Unable to set owner for modal.");
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        else
        {
            // A minimized owner is restored first, so the dialog appears over it and GetWindowRect
            // later reads its restored position.
            if (NativeMethods.IsIconic(ownerHwnd))
            {
                NativeMethods.ShowWindow(ownerHwnd, NativeMethods.ShowWindowFlags.SW_RESTORE);
            }

            var interop = new WindowInteropHelper(this);
            interop.Owner = ownerHwnd;
            this.centerOnOwnerHwnd = ownerHwnd;
            // Centering waits for SourceInitialized, when this window has its own handle for the
            // DPI lookup.
            this.SourceInitialized += this.OnSourceInitializedForCentering;
        }

        this.ContentRendered += this.OnContentRenderedInvalidateHostedLayout;
        return showImplementation();
    }

    private void OnContentSizeChanged(object? sender, EventArgs e)
    {
        this.ApplyHostedContentSize();
    }

    private void ApplyHostedContentSize()
    {
        void Update()
        {
            // The scale is 1.0 before the content's handle exists, and a nonpositive result is
            // also treated as 1.0 so the division stays valid.
            double dpiScale = this.messageBoxView.Content.IsHandleCreated
                ? NativeMethods.GetDpiScale(this.messageBoxView.Content.Handle)
                : 1.0d;
            if (dpiScale <= 0.0d)
            {
                dpiScale = 1.0d;
            }

            this.formsHost.Width = this.messageBoxView.Content.Width / dpiScale;
            this.formsHost.Height = this.messageBoxView.Content.Height / dpiScale;
        }

        // Runs inline on the window's thread; from any other thread the update is marshalled with
        // a blocking Invoke.
        if (Dispatcher.CheckAccess())
        {
            Update();
            return;
        }

        Dispatcher.Invoke(Update);
    }

    private void OnSourceInitializedForCentering(object? sender, EventArgs e)
    {
        // Unsubscribing and zeroing the saved handle make centering run at most once per Show
        // call.
        SourceInitialized -= OnSourceInitializedForCentering;

        var ownerHwnd = this.centerOnOwnerHwnd;
        this.centerOnOwnerHwnd = IntPtr.Zero;
        if (ownerHwnd == IntPtr.Zero)
        {
            return;
        }

        _ = this.TryCenterOnNativeOwner(ownerHwnd);
    }

    private void OnContentRenderedInvalidateHostedLayout(object? sender, EventArgs e)
    {
        // One-shot handler: after the first render it refreshes the layout, then focuses the
        // browser and, if enabled, the input.
        ContentRendered -= OnContentRenderedInvalidateHostedLayout;
        this.InvalidateHostedWebViewPresentation();
        this.messageBoxView.FocusBrowser();
        this.messageBoxView.FocusInputIfEnabled();
    }

    private void InvalidateHostedWebViewPresentation()
    {
        this.formsHost.InvalidateMeasure();
        this.formsHost.InvalidateArrange();
        this.InvalidateVisual();
        this.formsHost.UpdateLayout();

        // Two nudges are queued, one at Loaded priority and, from it, a second at Render priority,
        // so the content is resized again after later render work.
        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            this.NudgeWebViewControlLayout();
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(this.NudgeWebViewControlLayout));
        }));
    }

    private void NudgeWebViewControlLayout()
    {
        var webView = this.messageBoxView.Content;
        if (webView.IsDisposed)
        {
            return;
        }

        // Off the control's thread, the nudge is posted with BeginInvoke and this call returns
        // without waiting.
        if (webView.InvokeRequired)
        {
            _ = webView.BeginInvoke(new Action(PerformNudge));
            return;
        }

        PerformNudge();

        void PerformNudge()
        {
            if (webView.IsDisposed)
            {
                return;
            }

            webView.Invalidate(true);
            webView.Update();

            var bounds = webView.Size;
            // A width or height of 1 or less is skipped, so a control that is not laid out yet is
            // not resized.
            if (bounds.Width <= 1 || bounds.Height <= 1)
            {
                return;
            }

            // Widening by one pixel and restoring causes two resizes while the final size stays
            // the same, for example 520 by 300 to 521 by 300 and back.
            webView.Size = new Size(bounds.Width + 1, bounds.Height);
            webView.Size = bounds;
        }
    }

    private bool TryCenterOnNativeOwner(nint ownerHwnd)
    {
        if (ownerHwnd == IntPtr.Zero)
        {
            return false;
        }

        // If GetWindowRect fails, the window keeps its current position and false is returned.
        if (!NativeMethods.GetWindowRect(ownerHwnd, out var ownerRect))
        {
            return false;
        }

        var ownerDpiScale = NativeMethods.GetDpiScale(ownerHwnd);
        if (ownerDpiScale <= 0.0d)
        {
            ownerDpiScale = 1.0d;
        }

        var dialogHandle = new WindowInteropHelper(this).Handle;
        var dialogDpiScale = dialogHandle != IntPtr.Zero
            ? NativeMethods.GetDpiScale(dialogHandle)
            : ownerDpiScale;
        if (dialogDpiScale <= 0.0d)
        {
            dialogDpiScale = 1.0d;
        }

        // The host size in WPF units is rounded up and scaled to pixels, centered in the owner's
        // pixel rectangle, then divided back. For example, an owner at 0,0 sized 1920 by 1080, a
        // host of 400 by 300 and a scale of 1.5 give a dialog of 600 by 450 pixels at 660,315, so
        // Left is 440 and Top is 210.
        Size clientSize = new((int)Math.Ceiling(this.formsHost.Width), (int)Math.Ceiling(this.formsHost.Height));

        double dialogWidth = clientSize.Width * dialogDpiScale;
        double dialogHeight = clientSize.Height * dialogDpiScale;
        double ownerLeft = ownerRect.Left;
        double ownerTop = ownerRect.Top;
        double ownerWidth = ownerRect.Right - ownerRect.Left;
        double ownerHeight = ownerRect.Bottom - ownerRect.Top;

        double left = ownerLeft + (ownerWidth - dialogWidth) / 2.0d;
        double top = ownerTop + (ownerHeight - dialogHeight) / 2.0d;

        this.Left = left / dialogDpiScale;
        this.Top = top / dialogDpiScale;
        return true;
    }
}
