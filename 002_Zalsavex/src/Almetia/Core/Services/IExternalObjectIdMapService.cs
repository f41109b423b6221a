using Almetia.Core.Model;
using System;

namespace Almetia.Core.Services
{
    public interface IExternalObjectIdMapService
    {
        /// <summary>
        /// This method generates an id from the system if a corresponding id doesn't exist
        /// within the database. Otherwise, it will retrieve the existing id.
        /// </summary>
        Guid GetOrCreateAlmetiaObjectId(IExternalObject almetiaObject);
        /// <summary>
        /// Both the id string and its type are passed, so callers must supply the type as well as
        /// the id.
        /// </summary>
        Guid GetOrCreateAlmetiaObjectId(string externalId, ExternalIdType externalIdType);
    }
}
