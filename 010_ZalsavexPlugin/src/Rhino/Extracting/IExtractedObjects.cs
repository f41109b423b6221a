/*
 * Extracted item holding a list of other extracted objects, assigned at initialization.
 */
using System.Collections.Generic;

namespace Zalsavex.Plugin.Rhino.Extracting;

public interface IExtractedObjects
{
    List<IExtractedObject> Objects { get; init; }
}
