/*
 * ApplicationException subtype that takes only a message; EmptyGeometryException derives from it.
 */
#nullable enable
using System;

namespace Zalsavex.Plugin.Core.Exceptions;

public class ConversionException : ApplicationException
{
    public ConversionException(string message) : base(message)
    {}
}
