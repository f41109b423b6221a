using System;
using System.IO;
using Zalsavex.Plugin.UI.Views;

namespace Zalsavex.Plugin.UI.WebView
{
    /// <summary>
    /// The addresses of the web apps the plug-in shows. They ship as files beside the plug-in's
    /// assemblies, one folder per app; the panel app is told by query which backend it serves.
    /// </summary>
    public class WebAppUriProvider
    {
        private const string MessageBoxAppPath = "message-box-app\\index.html";
        private const string CommentEditorAppPath = "comment-editor-app\\index.html";

        private readonly string baseDirectory;

        public WebAppUriProvider() : this(Path.GetDirectoryName(typeof(WebAppUriProvider).Assembly.Location) ?? AppContext.BaseDirectory)
        {
        }

        public WebAppUriProvider(string baseDirectory)
        {
            this.baseDirectory = baseDirectory;
        }

        public string NoodleZalsavex1() => FileUri(NoodleView.NoodleAppPath) + "?backend=Review";

        public string NoodleZalsavex2() => FileUri(NoodleView.NoodleAppPath) + "?backend=Design";

        public string MessageBox() => FileUri(MessageBoxAppPath);

        public string CommentEditor() => FileUri(CommentEditorAppPath);

        private string FileUri(string relativePath)
        {
            // The paths are written with Windows separators; they are turned into this system's.
            var path = Path.Combine(baseDirectory, relativePath.Replace('\\', Path.DirectorySeparatorChar));
            return new Uri(path).AbsoluteUri;
        }
    }
}
