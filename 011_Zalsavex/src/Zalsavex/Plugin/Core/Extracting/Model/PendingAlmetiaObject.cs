/*
 * Placeholder Almetia object known only by its object id, with an optional container id and
 * contained properties that can still be set after construction.
 */
using System;
using Almetia.Core.Model;

namespace Zalsavex.Plugin.Core.Extracting.Model
{
    /// <summary>
    /// Used for objects that are not yet constructed.
    /// </summary>
    public sealed class PendingAlmetiaObject : AAlmetiaObjectBase, IContainedObject
    {
        public PendingAlmetiaObject(Guid objectId, Guid? containerId = null)
        {
            ObjectId = objectId;
            ContainerId = containerId;
        }

        public Guid ObjectId { get; }

        public Guid? ContainerId { get; set; }

        public ContainedProperties ContainedProperties { get; set; }
    }
}
