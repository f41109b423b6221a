using Zalsavex.Plugin.Core.Models.Domain;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Snapshot
{
    /// <summary>
    /// Plugin-relevant objects that Zalsavex has changed after the saved plugin watermark, split into those
    /// the reconstructed flat scene still contains and those it no longer contains.
    /// </summary>
    public sealed class ZalsavexSideChanges
    {
        /// <summary>
        /// Objects Zalsavex changed that the flat scene still holds, taken from the flat scene rather
        /// than from the change feed.
        /// </summary>
        public IReadOnlyList<DomainObject> PluginChanges { get; }
        /// <summary>
        /// Plugin-owned changes whose objects are absent from the flat scene.
        /// </summary>
        public IReadOnlyList<DomainObject> MissingPluginChanges { get; }

        /// <summary>
        /// Both lists are required; pass empty lists rather than null.
        /// </summary>
        public ZalsavexSideChanges(IReadOnlyList<DomainObject> pluginChanges, IReadOnlyList<DomainObject> missingPluginChanges)
        {
            PluginChanges = pluginChanges.ThrowIfNull(nameof(pluginChanges));
            MissingPluginChanges = missingPluginChanges.ThrowIfNull(nameof(missingPluginChanges));
        }
    }
}
