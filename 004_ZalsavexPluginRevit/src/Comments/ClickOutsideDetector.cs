/*
 * Watches all left-button presses through a low-level mouse hook and reports those outside a given
 * WebView window, splitting them into clicks on a Revit view window and clicks anywhere else.
 * Enable installs the hook once, Disable removes it, and Dispose calls Disable. RevitViewHandle
 * and both callbacks are read on every press, so callers may change them while the hook is active.
 */
using System.Runtime.InteropServices;
using Zalsavex.Plugin.Core.Win32;

namespace Zalsavex.Plugin.Revit.Comments;

internal class ClickOutsideDetector : IDisposable
{
    private readonly nint webViewHandle;
    private nint hookHandle;
    /// <summary>
    /// Kept in a field so the garbage collector cannot collect the delegate while Windows still
    /// holds the function pointer given to SetWindowsHookEx.
    /// </summary>
    private NativeMethods.HookProc? hookProc;

    /// <summary>
    /// Zero means no view is tracked, so every outside click goes to RevitUIClicked.
    /// </summary>
    public nint RevitViewHandle { get; set; }

    public Action? RevitViewClicked { get; set; }

    public Action? RevitUIClicked { get; set; }

    public ClickOutsideDetector(nint webViewHandle)
    {
        this.webViewHandle = webViewHandle;
    }

    public void Dispose()
    {
        Disable();
        GC.SuppressFinalize(this);
    }

    public void Enable()
    {
        // A second Enable while hooked is ignored, so at most one hook is installed.
        if (hookHandle != nint.Zero)
        {
            return;
        }

        hookProc = HookCallback;
        hookHandle = NativeMethods.SetWindowsHookEx(
            NativeMethods.WH_MOUSE_LL,
            hookProc,
            NativeMethods.GetModuleHandle(null),
            0);
    }

    public void Disable()
    {
        if (hookHandle != nint.Zero)
        {
            NativeMethods.UnhookWindowsHookEx(hookHandle);
            hookHandle = nint.Zero;
        }

        hookProc = null;
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        // A negative nCode is passed straight on; only button-down is examined, so moves and
        // releases are never reported.
        if (nCode >= 0 && wParam == NativeMethods.WM_LBUTTONDOWN)
        {
            var hookStruct = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);
            var windowUnderCursor = NativeMethods.WindowFromPointWithPerMonitorAwareContext(hookStruct.pt);

            // A click counts as inside only if its window belongs to the WebView and the point
            // lies in the WebView rectangle, whose right and bottom edges are exclusive. For
            // example, with Left 100 and Right 500, X 500 is outside.
            var isRelatedToWebView = windowUnderCursor == webViewHandle ||
                                     NativeMethods.IsChild(webViewHandle, windowUnderCursor);
            var isInsideWebViewArea = false;
            var webViewRect = default(NativeMethods.RECT);
            if (isRelatedToWebView && NativeMethods.GetWindowRectWithPerMonitorAwareContext(webViewHandle, ref webViewRect))
            {
                isInsideWebViewArea = hookStruct.pt.X >= webViewRect.Left && hookStruct.pt.X < webViewRect.Right &&
                                      hookStruct.pt.Y >= webViewRect.Top && hookStruct.pt.Y < webViewRect.Bottom;
            }

            if (!isInsideWebViewArea)
            {
                // Clicks on child windows of the Revit view also count as view clicks.
                var isRevitViewClicked = RevitViewHandle != nint.Zero &&
                                        (windowUnderCursor == RevitViewHandle ||
                                         NativeMethods.IsChild(RevitViewHandle, windowUnderCursor));

                if (isRevitViewClicked)
                {
                    RevitViewClicked?.Invoke();
                }
                else
                {
                    RevitUIClicked?.Invoke();
                }
            }
        }

        // The click is always chained on and never swallowed, so the target window still receives
        // it.
        return NativeMethods.CallNextHookEx(hookHandle, nCode, wParam, lParam);
    }
}
