/*
 * Base identity of an extracted object: an init-only Guid and a uint hash.
 */
using System;

namespace Zalsavex.Plugin.Rhino.Extracting
{
    public interface IExtractedObject
    {
        Guid Id { get; init; }

        uint Hash { get; init; }
    }
}
