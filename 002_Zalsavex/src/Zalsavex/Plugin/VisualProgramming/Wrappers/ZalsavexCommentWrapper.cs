/*
 * Wraps a comment as a known object, with id and metadata handled by the base wrapper and the
 * comment text read live from the typed reference held here.
 */
using Almetia.Core.Model;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexCommentWrapper : ZalsavexKnownObjectWrapper, IZalsavexCommentWrapper
    {
        readonly AlmetiaComment comment;
        internal AlmetiaComment Comment => comment;
        public string Content => comment.Content;

        public ZalsavexCommentWrapper(AlmetiaComment comment) : base(comment)
        {
            this.comment = comment;
        }
    }
}
