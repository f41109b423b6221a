/*
 * Common root of the Rhino pending conversions, keeping the Rhino object id and hash and handing
 * the id's string form to the core pending-conversion base as its first argument.
 */
using System;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Rhino.Conversions.Pending
{
    public abstract class RhinoConversionBase : PendingConversionBase
    {
        public Guid RhinoObjectId { get; }

        public uint Hash { get; }

        public DomainSourceProperties SourceProperties { get; set; }

        /// <summary>
        /// Starts as RhinoConversionOptions.Default, so a conversion built without options still
        /// has a value here.
        /// </summary>
        public RhinoConversionOptions ConversionOptions { get; set; } = RhinoConversionOptions.Default;

        protected RhinoConversionBase(Guid rhinoObjectId, uint hash, string internalTypeName, DomainChangeType changeType)
        : base(rhinoObjectId.ToString(), internalTypeName, changeType)
        {
            this.RhinoObjectId = rhinoObjectId;
            this.Hash = hash;
        }
    }
}
