/*
 * Shows a modal error dialog for an exception, with a button that copies a text report to the
 * clipboard. ShowModal either attaches the window to a native owner handle or centers it on the
 * screen, then blocks until the window closes. The copied report, built by BuildClipboardText,
 * holds the exception type and message, the session and diagnostics IDs from localized format
 * strings, a blank line and then the full text. A copy tries the clipboard up to five times; on
 * success the button shows the copied label and copiedTimer restarts. The remaining helpers build
 * read-only text boxes and place elements in grid rows.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.UI.Views;

/// <summary>
/// Calm, always-dismissible error dialog. Shows a friendly summary and a copy-ready report.
/// </summary>
public sealed partial class ErrorDetailsWindow : Window
{
    private readonly Button copyButton;
    private readonly DispatcherTimer copiedTimer;
    private readonly string clipboardText;
    private readonly string copyButtonText;

    /// <summary>
    /// Shows the dialog centered on the given owner window (or the screen, if unknown).
    /// </summary>
    public static void ShowModal(Exception exception, IntPtr ownerHandle = default)
    {
        var window = new ErrorDetailsWindow(exception);

        if (ownerHandle != IntPtr.Zero)
        {
            // The Owner set in the initializer links the dialog to the native window; the helper
            // is not needed after that, hence the discard.
            System.Windows.Interop.WindowInteropHelper helper = new(window) { Owner = ownerHandle };
            _ = helper;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        window.ShowDialog();
    }

    private void OnCopyClicked()
    {
        // The clipboard can be briefly held open by another app (e.g. the shell right after this
        // dialog activates), failing as an external COM error - retry quickly before giving up.
        if (!TrySetClipboard(this.clipboardText))
        {
            // After every attempt fails the method just returns, leaving the button label
            // unchanged.
            return;
        }

        this.copyButton.Content = UIStrings.ErrorDetails_Copied;
        // Stopping before starting restarts the interval from zero when the user clicks again.
        this.copiedTimer.Stop();
        this.copiedTimer.Start();
    }

    private static string BuildClipboardText(string exceptionType, string message, string sessionId, string diagnosticsId, string fullText)
    {
        StringBuilder sb = new();
        // The first line reads, for example, "InvalidOperationException: Sequence contains no
        // elements".
        sb.Append(exceptionType).Append(": ").AppendLine(message);
        sb.AppendLine(string.Format(UIStrings.ErrorDetails_SessionId, sessionId));
        sb.AppendLine(string.Format(UIStrings.ErrorDetails_DiagnosticsId, diagnosticsId));
        sb.AppendLine();
        sb.Append(fullText);
        return sb.ToString();
    }

    private static bool TrySetClipboard(string text)
    {
        // Five attempts with 50 ms pauses can block the UI thread for about 250 ms; only
        // ExternalException is retried, and any other exception propagates.
        const int maxAttempts = 5;
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetText(text);
                return true;
            }
            catch (ExternalException)
            {
                Thread.Sleep(50);
            }
        }

        return false;
    }

    private static void AddRow(Grid layout, int row, UIElement element)
    {
        // Only the attached row is set, so the grid must already define that row.
        Grid.SetRow(element, row);
        layout.Children.Add(element);
    }

    private static TextBox CreateReadOnlyText(string text, bool wrap)
    {
        // A borderless, transparent, read-only TextBox looks like a label but keeps the text
        // selectable; IsTabStop false keeps it out of keyboard focus order.
        return new TextBox
        {
            Text = text,
            IsReadOnly = true,
            BorderThickness = new Thickness(0d),
            Background = System.Windows.Media.Brushes.Transparent,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            IsTabStop = false,
            Margin = new Thickness(0d, 0d, 0d, 8d),
        };
    }

    private static TextBox CreateTraceBox(string fullText)
    {
        // Uses a monospaced font without wrapping, so long trace lines scroll sideways rather than
        // wrapping, and the box stretches to fill the vertical space.
        return new TextBox
        {
            Text = fullText,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = System.Windows.TextWrapping.NoWrap,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
        };
    }
}
