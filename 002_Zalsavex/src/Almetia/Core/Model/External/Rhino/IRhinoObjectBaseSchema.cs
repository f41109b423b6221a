/*
 * A Rhino object Guid and a uint hash, both read-only, for an external schema.
 */
using System;
using Almetia.Core.Model.External;

namespace Almetia.Core.Model.External.Rhino
{   
    public interface IRhinoObjectBaseSchema : IExternalSchema
    {
        Guid RhinoObjectId { get; }
        uint Hash { get; }
    }
}
