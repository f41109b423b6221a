using System;
using System.Collections.Generic;
using Almetia.Core.Model.External;
using Almetia.UserManagement.Common.Model;

namespace Almetia.Core.Model
{
    public interface IAlmetiaObject
    {
        
        Dictionary<string,string> Properties { get; set; }

        /// <summary>
        /// External Properties is everything related to an external system 
        /// </summary>
        ExternalProperties ExternalProperties { get; set; }

        /// <summary>
        /// Source Properties is metadata about the process  an object come through ie imported object versus an almetia derived object.
        /// </summary>       
        SourceProperties SourceProperties { get; set; }

        /// <summary>
        /// Plain double array. This contract fixes neither its length nor its element order.
        /// </summary>
        double[] TransformationMatrix { get; set; }

        // These properties used to be in the flat Object class and are now moved up here to Object Interface.
        ObjectState? State { get; set; }

        /// <summary>
        /// Audit fields. The timestamps and State are nullable, so handle null before comparing or
        /// formatting them.
        /// </summary>
        User CreatedByUser { get; set; }
        User ModifiedByUser { get; set; }
        DateTime? CreatedTimestamp { get; set; }
        DateTime? ModifiedTimestamp { get; set; }

    }

    /// <summary>
    /// Known objects add a get-only ObjectId and Copy. Copy takes an IIdMapper so every reference
    /// in the copy is remapped to the same new id.
    /// </summary>
    public interface IKnownAlmetiaObject : IReferable, IAlmetiaObject
    {
        /// <summary>
        /// A friendly alias for an object's Id
        /// </summary>
        Guid ObjectId { get; }


        /// <summary>
        /// Allow for the copy of an object
        /// </summary>
        IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null);

    }
}
