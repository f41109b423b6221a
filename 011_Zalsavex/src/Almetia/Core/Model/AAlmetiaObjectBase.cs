/*
 * Abstract base for IAlmetiaObject implementations. It holds settable metadata that derived types
 * share: a property map, external and source properties, a transformation matrix, a state, and the
 * creating and modifying users with their timestamps.
 */
using Almetia.UserManagement.Common.Model;
using System;
using System.Collections.Generic;

namespace Almetia.Core.Model
{
  public abstract class AAlmetiaObjectBase : IAlmetiaObject
  {
    public Dictionary<string, string> Properties { get; set; }
    public External.ExternalProperties ExternalProperties { get; set; }
    public SourceProperties SourceProperties { get; set; }
    public double[] TransformationMatrix { get; set; }
    /// <summary>
    /// The type is nullable, so an unset state reads as null instead of the enum's default value.
    /// </summary>
    public ObjectState? State { get; set; }
    public User CreatedByUser { get; set; }
    public User ModifiedByUser { get; set; }
    public DateTime? CreatedTimestamp { get; set; }
    public DateTime? ModifiedTimestamp { get; set; }
  }
}
