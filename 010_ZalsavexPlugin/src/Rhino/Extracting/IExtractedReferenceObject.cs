/*
 * Extracted item carrying an init-only Guid stored as ReferenceId.
 */
using System;

namespace Zalsavex.Plugin.Rhino.Extracting;

public interface IExtractedReferenceObject
{
	Guid ReferenceId { get; init; }
}
