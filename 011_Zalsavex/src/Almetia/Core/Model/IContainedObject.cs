/*
 * Marks an object that can sit in a container; a null ContainerId means none.
 */
using System;

namespace Almetia.Core.Model
{
    public interface IContainedObject : IAlmetiaObject
    {
        Guid ? ContainerId { get; set; }

        ContainedProperties ContainedProperties { get; set; }
    }
}
