/*
 * Runs delegates on the thread owned by the given Dispatcher. When the current managed thread id
 * equals the stored main thread id, the delegate runs directly; otherwise Dispatcher.Invoke runs
 * it synchronously and blocks the caller until it finishes.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.UI.Abstractions;
using System.Windows.Threading;

namespace Zalsavex.Plugin.Revit.UI.Abstractions;

public class MainThreadDispatcher : IMainThreadDispatcher
{
    private readonly Dispatcher dispatcher;
    /// <summary>
    /// This must be the id of the dispatcher's own thread. If it is not, the direct path runs
    /// delegates on the wrong thread.
    /// </summary>
    private readonly int mainThreadId;

    private bool IsOnMainThread => mainThreadId == Environment.CurrentManagedThreadId;

    public MainThreadDispatcher(Dispatcher dispatcher, int mainThreadId)
    {
        this.dispatcher = dispatcher.ThrowIfNull(nameof(dispatcher));
        this.mainThreadId = mainThreadId;
    }

    public void Invoke(Action action)
    {
        action.ThrowIfNull(nameof(action));

        if (IsOnMainThread)
        {
            action();
            return;
        }
        
        dispatcher.Invoke(action);
    }

    /// <summary>
    /// This is the same check as the void overload with its branches swapped. The return value
    /// comes back to the caller on either path.
    /// </summary>
    public T Invoke<T>(Func<T> function)
    {
        function.ThrowIfNull(nameof(function));

        if (!IsOnMainThread)
        {
            return dispatcher.Invoke(function);
        }
        
        return function();
    }
}
