/*
 * Schema contract for a Rhino object id, a hash and an optional parent id.
 */
using System;

namespace Almetia.Core.Model.External.Schema
{
    public interface IRhinoObjectBaseSchema :
        IExternalSchema
    {
        Guid RhinoObjectId { get; set; }
        uint Hash { get; set; }
        Guid? RhinoParentObjectId { get; set; }
    }
}
