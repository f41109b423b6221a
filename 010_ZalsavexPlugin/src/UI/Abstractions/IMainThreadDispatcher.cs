/*
 * Runs an action through the dispatcher, or runs a function and returns its result.
 */
using System;

namespace Zalsavex.Plugin.UI.Abstractions;

public interface IMainThreadDispatcher
{
    void Invoke(Action action);
    T Invoke<T>(Func<T> function);
}
