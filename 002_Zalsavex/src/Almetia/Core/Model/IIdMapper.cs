using System;

namespace Almetia.Core.Model
{
    /// <summary>
    /// Interface to help assist the any caller with figuring out new ids for any 
    /// almetia object if it needs to be copied
    /// </summary>
    public interface IIdMapper
    {
        /// <summary>
        /// Attempts to map the old guid to a new guid, otherwise give back a new guid
        /// for the object with us being the source of truth
        /// </summary>
        /// <param name="oldId"> the id you are mapping from </param>
        /// <returns>mapped guid object</returns>
        Guid? MapId(Guid? oldId);

        /// <summary>
        /// Attempts to map the old guid to a new guid, otherwise give back a new guid
        /// for the object with us being the source of truth
        /// </summary>
        /// <param name="oldId"> the id you are mapping from </param>
        /// <returns> mapped guid object</returns>
        Guid MapId(Guid oldId);
    }
}
