using Almetia.Core.Model;
using Almetia.Core.Model.External;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions.Pending;
using System;

namespace Zalsavex.Plugin.Rhino.Conversions.Pending
{
    /// <summary>
    /// Base conversion for Rhino conversions. Inherited by custom conversion for each Rhino type
    /// </summary>
    public abstract class RhinoConversionBase : PendingConversionBase
    {
        /// <summary>
        /// The Almetia object id
        /// </summary>
        public Guid ObjectId { get; }
        /// <summary>
        /// The object hash (computed from its content)
        /// </summary>
        public uint Hash { get; }

        /// <summary>
        /// Options to configure how to perform the object conversion
        /// </summary>
        public RhinoConversionOptions ConversionOptions { get; set; } = RhinoConversionOptions.Default;

        /// <summary>
        /// Construcs a new  Rhino Conversion to be converted Almetia objects via the SDK
        /// </summary>
        /// <param name="objectId">Object id</param>
        /// <param name="hash">Hash</param>
        /// <param name="internalTypeName">Internal Rhino type name</param>
        /// <param name="changeType">Change type</param>
        protected RhinoConversionBase(Guid objectId, uint hash, string internalTypeName, ChangeType changeType)
            : base(objectId.ToString(), internalTypeName, changeType)
        {
            // The same id is also passed to the base as its string form, so both stay in step.
            ObjectId = objectId;
            Hash = hash;
        }
    }
}
