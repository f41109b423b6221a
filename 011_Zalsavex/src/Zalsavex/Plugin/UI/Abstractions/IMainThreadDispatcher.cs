/*
 * Runs an action or function on the main thread; the generic overload returns the function's
 * result.
 */
using System;

namespace Zalsavex.Plugin.UI.Abstractions
{
    public interface IMainThreadDispatcher
    {
        void Invoke(Action action);
        T Invoke<T>(Func<T> function);
    }
}
