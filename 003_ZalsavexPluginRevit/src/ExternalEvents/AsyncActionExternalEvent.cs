using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Zalsavex.Plugin.Revit.Integration.External;

namespace Zalsavex.Plugin.Revit.ExternalEvents
{
    internal class AsyncActionExternalEvent : ExternalEventWrapper
    {
        // Bounded wait used when the caller asks for an idle timeout.
        private const int RevitIdleTimeoutMs = 2000;

        private volatile Pending pending;

        public AsyncActionExternalEvent ()
        {
        }

        protected override void OnExecute (UIApplication app)
        {
            // Taking the pending item atomically means a second Raise that fires after this run
            // finds nothing and returns, and an item dropped by a timeout is never run.
            var current = Interlocked.Exchange (ref pending, null);
            if (current == null)
                return;

            try
            {
                current.Action();
            }
            finally
            {
                // Completion is signalled even if the action throws, so an awaiting caller is
                // never left waiting; the exception itself is not passed to the caller.
                current.Completion.TrySetResult (true);
            }
        }

        // applyRevitIdleTimeout bounds the wait for the queued action to run.
        public async Task<bool> RaiseAsync(Action action, CancellationToken cancellationToken, bool applyRevitIdleTimeout = false)
        {
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Only one item is held: a second call before execution replaces this one, and the
            // replaced caller waits until its own timeout or cancellation.
            var item = new Pending(action, completion);
            pending = item;

            base.Raise();

            // `cancellationToken` is caller cancellation only. The idle timeout
            // never throws: it returns false instead.
            using var timeoutCts = new CancellationTokenSource(
                applyRevitIdleTimeout
                    ? TimeSpan.FromMilliseconds(RevitIdleTimeoutMs)
                    : Timeout.InfiniteTimeSpan);

            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
            // Either source cancels the same completion; the catch below tells them apart by
            // checking which token fired.
            using var registration = linkedCts.Token.Register (() => completion.TrySetCanceled (linkedCts.Token));

            try
            {
                await completion.Task.ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested
                && !cancellationToken.IsCancellationRequested)
            {
                // Clears the slot so a late Execute does not run work the caller has already given
                // up on; a newer caller's item is left in place.
                Interlocked.CompareExchange(ref pending, null, item);
                return false;
            }
        }

        private sealed class Pending
        {
            public Action Action { get; }

            public TaskCompletionSource<bool> Completion { get; }

            public Pending (Action action, TaskCompletionSource<bool> completion)
            {
                Action = action;
                Completion = completion;
            }
        }
    }
}
