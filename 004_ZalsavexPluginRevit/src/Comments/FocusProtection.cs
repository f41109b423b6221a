using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Win32;

namespace Zalsavex.Plugin.Revit.Comments;

/// <summary>
/// Subclasses the web panel's parent window so keys typed while it is active reach the WebView
/// instead of triggering Revit shortcuts.
/// </summary>
public class FocusProtection : IDisposable
{
    private readonly nint webViewHandle;
    private readonly nint parentWindowHandle;
    private readonly ILogger logger;
    private nint originalParentWndProc;
    /// <summary>
    /// Kept alive in a field because the native window procedure points at this delegate's thunk.
    /// </summary>
    private WndProcDelegate? parentWndProcDelegate;
    private bool isEnabled;
    private bool disposed;

    public FocusProtection(nint webViewHandle, nint parentWindowHandle, ILogger logger)
    {
        this.webViewHandle = webViewHandle;
        this.parentWindowHandle = parentWindowHandle;
        this.logger = logger;
    }

    public void Enable()
    {
        // Both handles must be valid; with either one zero, Enable does nothing and stays
        // disabled.
        if (isEnabled || parentWindowHandle == nint.Zero || webViewHandle == nint.Zero)
        {
            return;
        }

        try
        {
            // Subclass the parent window procedure to intercept Revit's message processing
            // before keyboard messages reach Revit.
            parentWndProcDelegate = ParentWindowProc;
            var wndProcPointer = Marshal.GetFunctionPointerForDelegate(parentWndProcDelegate);
            originalParentWndProc = NativeMethods.SetWindowLongPtr(
                parentWindowHandle,
                NativeMethods.WindowLongIndex.GWL_WNDPROC,
                wndProcPointer);

            // Zero from SetWindowLongPtr means the subclass failed or returned no previous
            // procedure, so the object stays disabled and Disable will not try to restore.
            if (originalParentWndProc != nint.Zero)
            {
                isEnabled = true;
            }
        }
        catch (Exception ex)
        {
            parentWndProcDelegate = null;
            logger.LogError(ex, "Failed to subclass parent window.");
        }
    }

    public void Disable()
    {
        if (!isEnabled)
        {
            return;
        }

        try
        {
            // Restore the original parent window procedure
            if (originalParentWndProc != nint.Zero && parentWindowHandle != nint.Zero)
            {
                NativeMethods.SetWindowLongPtr(
                    parentWindowHandle,
                    NativeMethods.WindowLongIndex.GWL_WNDPROC,
                    originalParentWndProc);
                // The stored pointer is cleared so a later Disable cannot install the old
                // procedure twice.
                originalParentWndProc = nint.Zero;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to restore parent window procedure.");
        }
        finally
        {
            isEnabled = false;
            // The delegate is dropped only after the original procedure is back in place; freeing
            // it earlier could leave the window calling a dead thunk.
            parentWndProcDelegate = null;
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        Disable();
        // A second Dispose returns early and never restores the procedure again.
        disposed = true;
        GC.SuppressFinalize(this);
    }

    private nint ParentWindowProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        // GetAsyncKeyState reads the physical keys at this moment, not the state queued with the
        // message.
        var (ctrlPressed, shiftPressed, altPressed) = GetVirtualKeysState();

        var hasModifierKeys = ctrlPressed || shiftPressed || altPressed;
        var isWebViewFocused = IsWebViewFocused();

        // Block WM_MOUSEACTIVATE when a modifier key is pressed or our WebView has keyboard focus,
        // and keep the focus on the WebView instead.
        if (msg == NativeMethods.WM_MOUSEACTIVATE && (hasModifierKeys || isWebViewFocused))
        {
            NativeMethods.SetFocus(webViewHandle);
            return nint.Zero;
        }

        // Intercept keyboard messages to prevent Revit from processing shortcuts
        var isKeyMessage = msg is NativeMethods.WM_KEYDOWN or NativeMethods.WM_KEYUP or NativeMethods.WM_CHAR;

        // Every WM_KEYDOWN, WM_KEYUP and WM_CHAR is consumed here and never reaches Revit's
        // procedure, whatever window has focus.
        if (isKeyMessage)
        {
            NativeMethods.SetFocus(webViewHandle);
            logger.LogDebug("Keyboard message {Message}, wParam: {Param}.", msg, wParam);

            // Only WM_CHAR is replayed to the WebView; key down and up are dropped after focusing
            // it.
            SendKeyboardMessage(msg, (uint)wParam.ToInt64());

            return nint.Zero;
        }

        // Pass through to original window procedure for all other messages
        if (originalParentWndProc == nint.Zero)
        {
            // Without a saved procedure there is nothing to forward to, so the message is answered
            // with zero.
            return nint.Zero;
        }

        return NativeMethods.CallWindowProc(originalParentWndProc, hWnd, msg, wParam, lParam);
    }

    private void SendKeyboardMessage(uint msg, uint wParam)
    {
        // WM_CHAR carries the character code of the pressed key.
        // Re-send it to the WebView via SendKeys.
        if (msg == NativeMethods.WM_CHAR)
        {
            var keyChar = (char)wParam;
            try
            {
                // Focus WebView2 before sending keys
                if (NativeMethods.GetFocus() != webViewHandle)
                {
                    NativeMethods.SetFocus(webViewHandle);
                }

                // Control characters map to SendKeys tokens, SendKeys special characters are enclosed
                // in braces, and other characters go as literal text.
                var sendKeysText = ConvertToSendKeysFormat(keyChar);
                if (!string.IsNullOrEmpty(sendKeysText))
                {
                    // SendWait blocks until the keys are processed, so characters are replayed in
                    // the order they arrived.
                    System.Windows.Forms.SendKeys.SendWait(sendKeysText);
                    logger.LogDebug("Sent keyboard character '{Key}' (U+{KeyChar:X4}) to WebView2 via SendKeys.", keyChar, (uint)keyChar);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to send keyboard message via SendKeys, falling back to Windows messages.");
            }
        }
    }

    private static string ConvertToSendKeysFormat(char keyChar)
    {
        // Special characters that need SendKeys format
        return keyChar switch
        {
            '\r' or '\n' => "{ENTER}",
            '\b' => "{BACKSPACE}",
            '\t' => "{TAB}",
            '\x1B' => "{ESC}",
            ' ' => " ", // Space character should be sent as is, not as {SPACE}
            '+' or '^' or '%' or '~' or '(' or ')' or '{' or '}' or '[' or ']' => "{" + keyChar + "}",
            _ => keyChar.ToString(),
        };
    }

    private static (bool ctrl, bool shift, bool alt) GetVirtualKeysState()
    {
        // The high bit 0x8000 means the key is down right now.
        var ctrl = (NativeMethods.GetAsyncKeyState(NativeMethods.VK_CONTROL) & 0x8000) != 0;
        var shift = (NativeMethods.GetAsyncKeyState(NativeMethods.VK_SHIFT) & 0x8000) != 0;
        var alt = (NativeMethods.GetAsyncKeyState(NativeMethods.VK_MENU) & 0x8000) != 0;
        return (ctrl, shift, alt);
    }

    private bool IsWebViewFocused()
    {
        var focusedWindow = NativeMethods.GetFocus();
        var isFocused = focusedWindow == webViewHandle;

        // Also check if the focused window is a descendant of the WebView
        if (!isFocused && focusedWindow != nint.Zero)
        {
            var parent = NativeMethods.GetParent(focusedWindow);
            // The walk stops at the subclassed parent so it never climbs past the panel's host; a
            // focused window outside that chain returns false.
            while (parent != nint.Zero && parent != parentWindowHandle)
            {
                if (parent == webViewHandle)
                {
                    return true;
                }

                parent = NativeMethods.GetParent(parent);
            }
        }

        return isFocused;
    }

    private delegate nint WndProcDelegate(nint hWnd, uint msg, nint wParam, nint lParam);
}
