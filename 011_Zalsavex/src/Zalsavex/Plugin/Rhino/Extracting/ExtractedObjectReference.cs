/*
 * Reference to an extracted object by id alone; hash and parent id default to zero and Guid.Empty.
 */
#nullable enable

using System;
using System.Diagnostics;

namespace Zalsavex.Plugin.Rhino.Extracting
{
    [DebuggerStepThrough]
    public record ExtractedObjectReference(
        Guid Id,
        uint Hash = default,
        Guid ParentId = default
    ) : IExtractedObject, IExtractedHasParent;
}
