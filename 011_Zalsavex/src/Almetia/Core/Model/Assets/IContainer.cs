using System.Collections.Generic;

namespace Almetia.Core.Model.Assets
{
    /// <summary>
    /// A named object that holds other objects, either in full (unflat) or as references (flat).
    /// </summary>
    public interface IContainer : IComplexObject, IKnownAlmetiaObject
    {
        /// <summary>
        /// The container's display name.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// The objects held by this container.
        /// </summary>
        IList<IAlmetiaObject> ContainedAlmetiaObjects { get; set; }
    }
}
