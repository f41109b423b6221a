/*
 * Carries the kind of change, the plugin comment it touched and, for reply-level changes only, the
 * reply; root-level changes leave Reply null.
 */
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Comments
{
    public class CommentChangedEventArgs(DomainChangeType changeType, PluginComment comment, DomainComment? reply = null) : EventArgs
    {
        public DomainChangeType ChangeType { get; } = changeType;
        public PluginComment Comment { get; } = comment;
        public DomainComment? Reply { get; } = reply;
    }
}
