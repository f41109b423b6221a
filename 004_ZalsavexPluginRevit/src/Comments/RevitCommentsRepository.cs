/*
 * Keeps plugin comments keyed by Guid, adds a RevitComment-typed view over them, and can clear
 * either all 2D or all 3D comments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;

namespace Zalsavex.Plugin.Revit.Comments;

public class RevitCommentsRepository : CommentRepositoryBase<Guid>
{
    public RevitCommentsRepository()
    {
    }

    public IEnumerable<RevitComment> RevitComments => pluginComments.Cast<RevitComment>();

    public override PluginComment? PluginFind(Guid key)
    {
        return base.Find(key);
    }

    public void ClearAssetComments(bool is2d)
    {
        // Both the live and the deleted lists are cleared, and entries that are not RevitComment
        // are kept.
        pluginComments.RemoveAll(c => c is RevitComment revitComment && revitComment.Is2DComment == is2d);
        deletedComments.RemoveAll(c => c is RevitComment revitComment && revitComment.Is2DComment == is2d);
    }
}
