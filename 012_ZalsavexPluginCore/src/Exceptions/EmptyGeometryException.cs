/*
 * Conversion failure whose message embeds the id of an object with no geometry.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions
{
    public class EmptyGeometryException : ConversionException
    {
        public EmptyGeometryException(string id) : base($"Object with id {id} has no geometry.") { }
    }
}
