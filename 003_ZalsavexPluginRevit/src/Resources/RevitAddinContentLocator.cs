/*
 * Builds absolute paths to the two comment icon bitmaps once, inside a "content" folder under the
 * add-in directory that ZalsavexPluginLocator reports.
 */
namespace Zalsavex.Plugin.Revit.Resources
{
    using System.IO;
    using Zalsavex.Plugin.Core.Hosting;

    internal sealed class RevitAddinContentLocator
    {
        private const string ContentFolderName = "content";
        private const string CommentBitmapFileName = "comment.bmp";
        private const string ResolvedCommentBitmapFileName = "resolvedComment.bmp";

        private readonly string commentBitmapPath;
        private readonly string resolvedCommentBitmapPath;

        /// <summary>
        /// Paths are combined once here and never checked for existence. For an add-in directory D,
        /// they are D/content/comment.bmp and D/content/resolvedComment.bmp.
        /// </summary>
        public RevitAddinContentLocator(ZalsavexPluginLocator zalsavexPluginLocator)
        {
            var addinContentFolderPath = Path.Combine(zalsavexPluginLocator.GetAddinDirectoryPath(), ContentFolderName);
            this.commentBitmapPath = Path.Combine(addinContentFolderPath, CommentBitmapFileName);
            this.resolvedCommentBitmapPath = Path.Combine(addinContentFolderPath, ResolvedCommentBitmapFileName);
        }

        public string CommentBitmapPath => this.commentBitmapPath;

        public string ResolvedCommentBitmapPath => this.resolvedCommentBitmapPath;
    }
}
