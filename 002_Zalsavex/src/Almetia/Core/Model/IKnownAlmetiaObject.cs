using System;

namespace Almetia.Core.Model
{
    /// <summary>
    /// Interface that is seperating out the logic for some of the more complex types
    /// to help share code, but not try to overcomplicate our object hierarchy
    /// </summary>
    public interface IKnownAlmetiaObject : IReferable
    {
        Guid ObjectId { get; }

        /// <summary>
        /// The template defaults to null. The mapper supplies the ids used for the copy.
        /// </summary>
        IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null);        
    }
}
