/*
 * Marks an extracted object with a parent Guid that is set only at initialization.
 */
using System;

namespace Zalsavex.Plugin.Rhino.Extracting
{
    public interface IExtractedHasParent
    {
        Guid ParentId { get; init; }
    }
}
