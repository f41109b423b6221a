using System;
using Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Model.Assets
{
    /// <summary>
    /// Asset creation as JSON body. 
    /// </summary>
    [Serializable()]
    public sealed class PostAssetBulkRequest
    {
        /// <summary>
        /// Array of Almetia Objects to create.
        /// </summary>
        public IAlmetiaObject[] Assets {get; set;}
    }
}
