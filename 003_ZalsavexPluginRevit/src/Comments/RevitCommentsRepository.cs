/*
 * Keys comments by Guid, exposes them as Revit comments, and removes every comment of one
 * placement kind from both the live and the deleted lists.
 */
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;

namespace Zalsavex.Plugin.Revit.Comments
{
    public class RevitCommentsRepository : CommentRepositoryBase<System.Guid>
    {
        public IEnumerable<RevitComment> RevitComments => pluginComments.Cast<RevitComment>();

        public override PluginComment PluginFind(System.Guid key)
        {
            return Find(key);
        }

        public void ClearAssetComments(bool is2d)
        {
            // Entries that are not RevitComment fail the pattern test and are kept.
            pluginComments.RemoveAll(c => c is RevitComment almetiaComment && almetiaComment.Is2DComment == is2d);
            deletedComments.RemoveAll(c => c is RevitComment almetiaComment && almetiaComment.Is2DComment == is2d);
        }
    }
}
