/*
 * Exception built with no arguments, so its type alone distinguishes it.
 */
using System;

namespace Zalsavex.Plugin.Core.Exceptions;

public class ResultNotReadyException : Exception
{
    public ResultNotReadyException()
    {}
}
