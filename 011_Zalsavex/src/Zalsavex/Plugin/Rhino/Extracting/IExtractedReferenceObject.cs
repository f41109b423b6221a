/*
 * An extracted object that also carries an init-only reference Guid.
 */
using System;

namespace Zalsavex.Plugin.Rhino.Extracting
{
    public interface IExtractedReferenceObject : IExtractedObject
    {
        Guid ReferenceId { get; init; }
    }
}
