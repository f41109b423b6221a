/*
 * Comment store keyed by Guid whose lookups match a comment's RhinoId; RhinoComments casts every
 * stored comment to RhinoComment as it is enumerated.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Rhino.Comments
{
    public class RhinoCommentsRepository : CommentRepositoryBase<Guid>
    {
        public IEnumerable<RhinoComment> RhinoComments => pluginComments.Cast<RhinoComment>();
        public override PluginComment PluginFind(Guid key) => pluginComments.Find(c => c is RhinoComment rhinoComment && rhinoComment.RhinoId == key);
    }
}
