// Stand-in for Grasshopper (stubs/Grasshopper): a component that can solve its iterations as tasks. With UseTasks a
// solution makes two passes: the pre-solve pass (InPreSolve) where SolveInstance queues a task per iteration in
// TaskList, then, once every task has finished, the pass where SolveInstance collects each iteration's result with
// GetSolveResults. A task that failed gives a runtime error for its iteration.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Grasshopper.Kernel
{
    public abstract class GH_TaskCapableComponent<T> : GH_Component
    {
        private readonly Dictionary<int, Task<T>> tasksByIteration = new();

        protected GH_TaskCapableComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        /// <summary>Whether iterations run as tasks (Grasshopper's "Parallel Computing" menu item; on by default here).</summary>
        public bool UseTasks { get; set; } = true;

        protected bool InPreSolve { get; private set; }

        protected List<Task<T>> TaskList { get; } = new();

        /// <summary>The tasks' token; nothing cancels a solution here.</summary>
        protected CancellationToken CancelToken => CancellationToken.None;

        private protected override void SolveIterations(int iterations)
        {
            if (!UseTasks)
            {
                base.SolveIterations(iterations);
                return;
            }

            TaskList.Clear();
            tasksByIteration.Clear();
            InPreSolve = true;
            try
            {
                for (var i = 0; i < iterations; i++)
                {
                    var queued = TaskList.Count;
                    SolveOnce(i);
                    if (TaskList.Count > queued)
                    {
                        tasksByIteration[i] = TaskList[^1];
                    }
                }
            }
            finally
            {
                InPreSolve = false;
            }

            try
            {
                Task.WaitAll(TaskList.ToArray());
            }
            catch (AggregateException)
            {
                // Each failed task is reported for its own iteration in GetSolveResults.
            }

            for (var i = 0; i < iterations; i++)
            {
                SolveOnce(i);
            }
        }

        protected bool GetSolveResults(IGH_DataAccess data, out T result)
        {
            result = default!;
            if (!tasksByIteration.TryGetValue(data.Iteration, out var task))
            {
                return false;
            }

            if (task.IsCompletedSuccessfully)
            {
                result = task.Result;
                return true;
            }

            var error = task.Exception?.InnerException ?? task.Exception ?? (Exception)new TaskCanceledException();
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error.Message);
            return false;
        }
    }
}
