/*
 * Converts one pending conversion into a result; the token lets the caller cancel it.
 */
using System.Threading;

namespace Zalsavex.Plugin.Core.Conversions.Interfaces
{
    public interface IConverter
    {
        IConversionResult ToAlmetia(IPendingConversion pendingConversion, CancellationToken cancellationToken);
    }
}
