using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.UI.WebView
{
    /// <summary>
    /// The comment editor's browser: a panel that floats over the host's view, so it can be
    /// re-parented, moved, sized and hidden; each change runs on the panel's UI thread.
    /// </summary>
    public class CommentEditorWebViewHost : WebViewHost
    {
        public CommentEditorWebViewHost(string uri, Size size, WebView2EnvironmentProvider environmentProvider, ILogger logger)
            : base(uri, size, environmentProvider, logger, false)
        {
        }

        public void SetSize(Size size) => OnUiThread(() => Content.Size = size);

        public void SetLocation(Point location) => OnUiThread(() => Content.Location = location);

        public void SetVisibility(bool isVisible) => OnUiThread(() => Content.Visible = isVisible);

        /// <summary>
        /// Makes the editor a child of the given native window; a zero handle leaves it unparented.
        /// </summary>
        public void SetParent(IntPtr parentWindow) => OnUiThread(() => NativeParent.SetParent(Content.Handle, parentWindow));

        private void OnUiThread(Action action)
        {
            if (Content.IsHandleCreated && Content.InvokeRequired)
            {
                Content.Invoke(action);
            }
            else
            {
                action();
            }
        }

        private static class NativeParent
        {
            [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetParent")]
            public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
        }
    }
}
