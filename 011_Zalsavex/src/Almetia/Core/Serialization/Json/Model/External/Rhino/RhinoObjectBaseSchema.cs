/*
 * Identifies a Rhino object by its Guid and carries an unsigned hash.
 */
using System;

namespace Almetia.Core.Serialization.Json.Model.External.Rhino;

public sealed class RhinoObjectBaseSchema
{
    public Guid RhinoObjectId { get; set; }
    public uint Hash { get; set; }
}
