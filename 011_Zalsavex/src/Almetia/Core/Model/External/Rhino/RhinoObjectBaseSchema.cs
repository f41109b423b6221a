/*
 * Rhino metadata for an object: its Rhino id, a hash, and an optional parent id.
 */
using System;
using Almetia.Core.Model.External.Schema;

namespace Almetia.Core.Model.External.Rhino
{
    public class RhinoObjectBaseSchema : IRhinoObjectBaseSchema
    {
        public Guid RhinoObjectId { get; set; }
        public uint Hash { get; set; }
        public Guid? RhinoParentObjectId { get; set; }
    }
}
