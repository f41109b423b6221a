/*
 * Mutable state shared by reference across every import request of a scheduler run: two id sets
 * and a map from id to entity reference.
 */
namespace Zalsavex.Plugin.Core.Import
{
    public class DesignAppImportContext
    {
        public System.Collections.Generic.ISet<System.Guid> ImportedLevelIds { get; } = new System.Collections.Generic.HashSet<System.Guid>();
        public System.Collections.Generic.ISet<System.Guid> ImportedAssetIds { get; } = new System.Collections.Generic.HashSet<System.Guid>();
        /// <summary>
        /// The scheduler itself neither reads nor writes these collections.
        /// </summary>
        public System.Collections.Generic.IDictionary<System.Guid, DesignAppEntityReference> HostObjects { get; } = new System.Collections.Generic.Dictionary<System.Guid, DesignAppEntityReference>();
    }
}
