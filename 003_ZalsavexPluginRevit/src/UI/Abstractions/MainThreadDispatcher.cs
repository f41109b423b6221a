using System.Windows.Threading;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.UI.Abstractions;

/// <summary>
/// WPF dispatcher implementation for managed main-thread marshalling.
/// </summary>
public class MainThreadDispatcher : IMainThreadDispatcher
{
    private readonly Dispatcher dispatcher;
    private readonly int mainThreadId;
    /// <summary>
    /// Compares managed thread ids; the caller must pass the id of the thread that owns the
    /// dispatcher.
    /// </summary>
    private bool IsOnMainThread => this.mainThreadId == Thread.CurrentThread.ManagedThreadId;

    /// <summary>
    /// Initializes a new instance of the <see cref="MainThreadDispatcher"/> class.
    /// </summary>
    /// <param name="dispatcher">The dispatcher.</param>
    /// <param name="mainThreadId">The managed main-thread id.</param>
    public MainThreadDispatcher(Dispatcher dispatcher, int mainThreadId)
    {
        this.dispatcher = dispatcher.ThrowIfNull();
        this.mainThreadId = mainThreadId;
    }

    /// <inheritdoc/>
    public void Invoke(Action action)
    {
        action.ThrowIfNull();
        // Runs inline on the main thread, which avoids a dispatcher round trip from the owning
        // thread.
        if (this.IsOnMainThread)
        {
            action();
            return;
        }

        // Blocks the calling thread until the main thread has run the action.
        this.dispatcher.Invoke(action);
    }

    /// <inheritdoc/>
    public T Invoke<T>(Func<T> function)
    {
        function.ThrowIfNull();
        // Same rule as Invoke(Action): marshal only off the main thread and run directly
        // otherwise.
        if (!this.IsOnMainThread)
        {
            return this.dispatcher.Invoke(function);
        }

        return function();
    }
}
