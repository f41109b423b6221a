
using System.Collections.Generic;

namespace Almetia.Core.Model
{
  /// <summary>
  /// Both lists are settable and can be null. EdgeType has a ViewContentReference member (12)
  /// matching the first list's name.
  /// </summary>
  public interface IViewContentReferrer : IKnownAlmetiaObject, IReferable, IAlmetiaObject
  {
     /// <summary>
    /// A list of objects that are used to help dictate the content of the view
    /// </summary>
    List<IAlmetiaObject> ViewContentReferences { get; set; }

    /// <summary>
    /// A list of objects that are to be removed from the content of the view. This would be for example the output of the sheet viewport, where an asset being
    /// placed onto a sheet may involve moving the asset's content of reference to the output object, and this list would track the asset as a removed reference. See: Phase 1-5B Asset Movement
    /// </summary>
    List<IAlmetiaObject> ViewContentReferencesToRemove { get; set; }
  }
}
