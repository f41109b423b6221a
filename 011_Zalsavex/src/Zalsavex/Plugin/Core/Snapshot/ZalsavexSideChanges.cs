/*
 * Immutable pair of domain object lists, plugin changes and missing plugin changes, each required
 * to be non-null through ThrowIfNull when constructed.
 */
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Snapshot;

public sealed class ZalsavexSideChanges
{
    public IReadOnlyList<DomainObject> PluginChanges { get; }
    public IReadOnlyList<DomainObject> MissingPluginChanges { get; }

    public ZalsavexSideChanges(
        IReadOnlyList<DomainObject> pluginChanges,
        IReadOnlyList<DomainObject> missingPluginChanges)
    {
        PluginChanges = pluginChanges.ThrowIfNull(nameof(pluginChanges));
        MissingPluginChanges = missingPluginChanges.ThrowIfNull(nameof(missingPluginChanges));
    }
}
