/*
 * Wraps a comment object and exposes its text content through the comment wrapper, while id,
 * creator and project come from the base.
 */
using Zalsavex.Plugin.VisualProgramming.Interfaces;
using System.Text;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexComment : ZalsavexObjectWithId
    {
        private readonly IZalsavexCommentWrapper zalsavexComment;

        internal IZalsavexCommentWrapper ZalsavexCommentImpl => zalsavexComment;

        public string Content => zalsavexComment.Content;

        public ZalsavexComment(
            IZalsavexCommentWrapper zalsavexComment, ZalsavexProject project)
            : base(zalsavexComment, project)
        {
            this.zalsavexComment = zalsavexComment;
        }

        public override string ToString()
        {
            // The content is quoted as is, with no trimming or length limit, so a long or
            // multi-line comment yields an equally long label. A null content prints as empty
            // quotes.
            StringBuilder sb = new StringBuilder("Comment: \"" + Content + "\"");
            if (CreatedBy != null)
            {
                sb.Append(", created by: " + CreatedBy);
            }

            sb.Append(" " + ObjectId.ToString());
            return sb.ToString();
        }
    }
}
