/*
 * Adds writes to read-only state, either by replacing the value or by transforming it.
 */
using System;

namespace Zalsavex.Plugin.Core.State;

public interface IMutableState<T>
    : IReadOnlyState<T>
{
    void Update(T value);

    void Update(Func<T, T> updater);
}
