// Stand-in for WPF's dispatcher (WindowsBase, System.Windows.Threading): one dispatcher per thread, a queue of work
// that the owning thread runs while it pumps (Run, PushFrame, or an Invoke of its own at a lower priority than Send).
// Work invoked from another thread waits until the owning thread has run it. No message loop, no rendering.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.Windows.Threading
{
    public enum DispatcherPriority
    {
        Invalid = -1,
        Inactive = 0,
        SystemIdle = 1,
        ApplicationIdle = 2,
        ContextIdle = 3,
        Background = 4,
        Input = 5,
        Loaded = 6,
        Render = 7,
        DataBind = 8,
        Normal = 9,
        Send = 10,
    }

    public enum DispatcherOperationStatus
    {
        Pending,
        Aborted,
        Completed,
        Executing,
    }

    public sealed class Dispatcher
    {
        private static readonly List<Dispatcher> Dispatchers = new();
        private readonly List<DispatcherOperation> queue = new();
        private bool shutdown;

        private Dispatcher(Thread thread)
        {
            Thread = thread;
        }

        public static Dispatcher CurrentDispatcher => FromThread(Thread.CurrentThread) ?? Create(Thread.CurrentThread);

        public Thread Thread { get; }

        public static Dispatcher? FromThread(Thread thread)
        {
            lock (Dispatchers)
            {
                return Dispatchers.FirstOrDefault(d => d.Thread == thread);
            }
        }

        private static Dispatcher Create(Thread thread)
        {
            lock (Dispatchers)
            {
                var dispatcher = new Dispatcher(thread);
                Dispatchers.Add(dispatcher);
                return dispatcher;
            }
        }

        public bool CheckAccess() => Thread == Thread.CurrentThread;

        public void VerifyAccess()
        {
            if (!CheckAccess())
            {
                throw new InvalidOperationException("The calling thread cannot access this object because a different thread owns it.");
            }
        }

        public void Invoke(Action callback) => Invoke(DispatcherPriority.Send, callback);

        public TResult Invoke<TResult>(Func<TResult> callback) => (TResult)Invoke(DispatcherPriority.Send, callback)!;

        public object? Invoke(DispatcherPriority priority, Delegate method)
        {
            if (CheckAccess() && priority == DispatcherPriority.Send)
            {
                return method.DynamicInvoke();
            }

            var operation = BeginInvoke(priority, method);
            if (CheckAccess())
            {
                // Same thread, lower priority: what was queued before runs first, then this.
                PushFrame(new DispatcherFrame(() => operation.Status != DispatcherOperationStatus.Pending));
            }

            return operation.Wait();
        }

        public DispatcherOperation BeginInvoke(DispatcherPriority priority, Delegate method) => Enqueue(new DispatcherOperation(this, priority, method));

        public DispatcherOperation InvokeAsync(Action callback) => BeginInvoke(DispatcherPriority.Normal, callback);

        public DispatcherOperation<TResult> InvokeAsync<TResult>(Func<TResult> callback) =>
            Enqueue(new DispatcherOperation<TResult>(this, DispatcherPriority.Normal, callback));

        private T Enqueue<T>(T operation) where T : DispatcherOperation
        {
            lock (queue)
            {
                // Higher priorities run first; the same priority in order of arrival.
                var index = queue.FindIndex(o => o.Priority < operation.Priority);
                queue.Insert(index < 0 ? queue.Count : index, operation);
                Monitor.PulseAll(queue);
            }

            return operation;
        }

        /// <summary>Pumps the queue on the owning thread until <see cref="InvokeShutdown"/>.</summary>
        public static void Run() => PushFrame(new DispatcherFrame(() => CurrentDispatcher.shutdown));

        /// <summary>Runs queued work on the owning thread until the frame says to stop.</summary>
        public static void PushFrame(DispatcherFrame frame)
        {
            var dispatcher = CurrentDispatcher;
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(dispatcher));
            try
            {
                while (frame.Continue && !dispatcher.shutdown)
                {
                    DispatcherOperation? next;
                    lock (dispatcher.queue)
                    {
                        if (dispatcher.queue.Count == 0)
                        {
                            Monitor.Wait(dispatcher.queue, 10);
                            continue;
                        }

                        next = dispatcher.queue[0];
                        dispatcher.queue.RemoveAt(0);
                    }

                    next.Run();
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        public void InvokeShutdown()
        {
            lock (queue)
            {
                shutdown = true;
                Monitor.PulseAll(queue);
            }
        }
    }

    /// <summary>A loop of <see cref="Dispatcher.PushFrame"/>; it goes on while <see cref="Continue"/> is true.</summary>
    public class DispatcherFrame
    {
        private readonly Func<bool>? done;
        private bool continueFrame = true;

        public DispatcherFrame()
        {
        }

        internal DispatcherFrame(Func<bool> done)
        {
            this.done = done;
        }

        public bool Continue
        {
            get => continueFrame && done?.Invoke() != true;
            set => continueFrame = value;
        }
    }

    public class DispatcherOperation
    {
        private readonly Delegate method;
        private readonly TaskCompletionSource<object?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal DispatcherOperation(Dispatcher dispatcher, DispatcherPriority priority, Delegate method)
        {
            Dispatcher = dispatcher;
            Priority = priority;
            this.method = method;
        }

        public Dispatcher Dispatcher { get; }

        public DispatcherPriority Priority { get; }

        public DispatcherOperationStatus Status { get; private set; } = DispatcherOperationStatus.Pending;

        public object? Result => completion.Task.IsCompletedSuccessfully ? completion.Task.Result : null;

        public Task Task => completion.Task;

        public TaskAwaiter GetAwaiter() => ((Task)completion.Task).GetAwaiter();

        /// <summary>Waits until the owning thread has run the work; its exception is thrown here.</summary>
        public object? Wait() => completion.Task.GetAwaiter().GetResult();

        internal void Run()
        {
            Status = DispatcherOperationStatus.Executing;
            try
            {
                var result = method.DynamicInvoke();
                Status = DispatcherOperationStatus.Completed;
                completion.SetResult(result);
            }
            catch (Reflection.TargetInvocationException exception) when (exception.InnerException != null)
            {
                Status = DispatcherOperationStatus.Completed;
                completion.SetException(exception.InnerException);
            }
        }
    }

    public class DispatcherOperation<TResult> : DispatcherOperation
    {
        internal DispatcherOperation(Dispatcher dispatcher, DispatcherPriority priority, Func<TResult> method)
            : base(dispatcher, priority, method)
        {
        }

        public new Task<TResult> Task => base.Task.ContinueWith(t => (TResult)((Task<object?>)t).Result!, TaskContinuationOptions.ExecuteSynchronously);

        public new TaskAwaiter<TResult> GetAwaiter() => Task.GetAwaiter();
    }

    /// <summary>Continuations posted on a dispatcher's thread run through its queue.</summary>
    public sealed class DispatcherSynchronizationContext : SynchronizationContext
    {
        private readonly Dispatcher dispatcher;

        public DispatcherSynchronizationContext(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public override void Post(SendOrPostCallback d, object? state) => dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => d(state)));

        public override void Send(SendOrPostCallback d, object? state) => dispatcher.Invoke(DispatcherPriority.Send, new Action(() => d(state)));

        public override SynchronizationContext CreateCopy() => new DispatcherSynchronizationContext(dispatcher);
    }

    /// <summary>The base of objects tied to the thread that created them.</summary>
    public abstract class DispatcherObject
    {
        protected DispatcherObject()
        {
            Dispatcher = Dispatcher.CurrentDispatcher;
        }

        public Dispatcher Dispatcher { get; }

        public bool CheckAccess() => Dispatcher.CheckAccess();

    }
}
