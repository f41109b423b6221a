/*
 * Holds a list of extracted objects; the reference is init-only but the list contents stay
 * mutable.
 */
using System.Collections.Generic;

namespace Zalsavex.Plugin.Rhino.Extracting
{
    public interface IExtractedObjects
    {
        List<IExtractedObject> Objects { get; init; }
    }
}
