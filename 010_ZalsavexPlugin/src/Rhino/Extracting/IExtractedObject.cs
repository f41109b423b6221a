/*
 * Base shape of extracted items: an init-only Guid identity and an unsigned 32-bit Hash.
 */
using System;

namespace Zalsavex.Plugin.Rhino.Extracting;

public interface IExtractedObject
{
    Guid Id { get; init; }

    uint Hash { get; init; }
}
