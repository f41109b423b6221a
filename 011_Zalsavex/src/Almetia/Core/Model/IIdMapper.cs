using System;

namespace Almetia.Core.Model
{
    /// <summary>
    /// The interface here is for used in ""Copy" methods which will yield new guids
    /// but preserve internal reference integrity in the new objects created.
    /// </summary>
    public interface IIdMapper
    {
        /// <summary>
        /// Map a nullable old id to a new id
        /// </summary>
        Guid? MapId(Guid? oldId);

        /// <summary>
        /// Make the old Guid point to a new Guid if it doesn't, otherwise
        /// return the one we already created when we last mapped it.
        /// </summary>
        Guid MapId(Guid oldId);
    }
}
