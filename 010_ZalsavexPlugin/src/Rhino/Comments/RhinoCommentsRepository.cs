/*
 * A comment repository keyed by Guid that finds a comment by matching its RhinoId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;

namespace Zalsavex.Plugin.Rhino.Comments;

public class RhinoCommentsRepository : CommentRepositoryBase<Guid>
{
    /// <summary>
    /// Cast throws while enumerating if any stored comment is not a RhinoComment.
    /// </summary>
    public IEnumerable<RhinoComment> RhinoComments => pluginComments.Cast<RhinoComment>();

    public override PluginComment PluginFind(Guid key)
        => pluginComments.Find(c => c is RhinoComment rhino && rhino.RhinoId == key);
}
