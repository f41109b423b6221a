/*
 * Conversion exception whose message names the object id that has no geometry.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions;

public class EmptyGeometryException : ConversionException
{
    public EmptyGeometryException(string id) : base($"Object with id {id} has no geometry.")
    {}
}
