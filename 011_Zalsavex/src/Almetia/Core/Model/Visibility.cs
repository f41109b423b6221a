using System;
using System.Collections.Generic;

namespace Almetia.Core.Model
{
  /// <summary>
  /// Describes the visibility of a type of object.
  /// </summary>
  public class TypeVisibility
  {
    public AlmetiaObjectType ObjectType { get; set; }
    public VisibilityOption VisibilityOption { get; set; }
  }

  /// <summary>
  /// Describes the visibility of a set of objects that share a common chain.
  /// </summary>
  public class ObjectChainVisibility
  {
    /// <summary>
    /// A lazy sequence is re-evaluated on every enumeration, so pass a materialized collection when
    /// the chain must stay fixed.
    /// </summary>
    public IEnumerable<Guid> ObjectChain { get; set; }
    public VisibilityOption VisibilityOption { get; set; }
  }

  /// <summary>
  /// Describes the DisplayMode of a type of object.
  /// </summary>
  public class TypeDisplayMode
  {
    public AlmetiaObjectType ObjectType { get; set; }
    public DisplayMode DisplayMode { get; set; }
  }

  /// <summary>
  /// Describes the DisplayMode of a set of objects that share a common chain.
  /// </summary>
  public class ObjectChainDisplayMode
  {
    /// <summary>
    /// Same rule as ObjectChainVisibility.ObjectChain: pass a materialized collection.
    /// </summary>
    public IEnumerable<Guid> ObjectChain { get; set; }
    public DisplayMode DisplayMode { get; set; }
  }
}
