using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.UI.Abstractions;
using Rhino;

namespace Zalsavex.Plugin.Rhino.UI.Abstractions;

/// <inheritdoc />
internal class MainThreadDispatcher : IMainThreadDispatcher
{
    /// <inheritdoc />
    public void Invoke(Action action)
    {
        // Off the UI thread the action is handed to the UI thread and this call returns without
        // waiting for it to run.
        if (RhinoApp.InvokeRequired)
        {
            RhinoApp.InvokeOnUiThread(action);
            return;
        }

        // Already on the UI thread the action runs at once, inline.
        action.Invoke();
    }

    /// <inheritdoc />
    public T Invoke<T>(Func<T> function)
    {
        if (!RhinoApp.InvokeRequired)
            return function.Invoke();

        // Stays at default only if the function throws, in which case the exception is rethrown here.
        var result = default(T);
        var error = default(ExceptionDispatchInfo);
        // Use because we need to wait for the action to complete before returning
        var handle = new ManualResetEventSlim();
        RhinoApp.InvokeOnUiThread(new Action(() =>
        {
            try
            {
                result = function.Invoke();
            }
            catch (Exception e)
            {
                error = ExceptionDispatchInfo.Capture(e);
            }
            finally
            {
                handle.Set();
            }
        }));
        // Blocks the calling thread until the UI thread has run the function; an exception inside
        // it is rethrown on the calling thread.
        handle.Wait();
        error?.Throw();
        return result;
    }

    /// <inheritdoc />
    public Task InvokeAsync(Action action)
    {
        action.ThrowIfNull();
        // Wraps the action as a function so both overloads share one path; the returned boolean is
        // discarded.
        return InvokeAsync(() =>
        {
            action();
            return true;
        });
    }

    /// <inheritdoc />
    public Task<T> InvokeAsync<T>(Func<T> function)
    {
        function.ThrowIfNull();

        // On the UI thread the work runs synchronously and an exception is thrown directly, not
        // stored in the task.
        if (!RhinoApp.InvokeRequired)
            return Task.FromResult(function());

        // Continuations run asynchronously so that code awaiting the task does not continue inline
        // on the UI thread inside the invoked delegate.
        var completionSource = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        RhinoApp.InvokeOnUiThread(new Action(() =>
        {
            try
            {
                completionSource.TrySetResult(function());
            }
            catch (Exception e)
            {
                // An exception from the function faults the task, so it is seen by whoever awaits
                // it.
                completionSource.TrySetException(e);
            }
        }));

        return completionSource.Task;
    }
}
