/*
 * Extracted item recording its parent's Guid, which is set only at initialization.
 */
using System;

namespace Zalsavex.Plugin.Rhino.Extracting;

public interface IExtractedHasParent
{
    Guid ParentId { get; init; }
}
