/*
 * Serves as the base for Zalsavex Grasshopper components that run asynchronous work, all placed in
 * the "Zalsavex" category. On the main pass, SolveInstance checks login and asks the subclass for
 * a task, then either queues it or runs it synchronously. Results reach SetData through the
 * overridable SetDataInternal.
 */
using Grasshopper.Kernel;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Grasshopper.Extensions;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Zalsavex.Plugin.Grasshopper.Components
{
    public abstract class ZalsavexTaskCapableComponent<T> : GH_TaskCapableComponent<T>
    {
        private static readonly Microsoft.Extensions.Logging.ILogger logger = Plugin.LoggerFactory.GetCurrentClassLogger();

        protected ZalsavexTaskCapableComponent(string name, string nickname, string description, string subCategory)
            : base(name, nickname, description, "Zalsavex", subCategory)
        {
        }

        protected abstract bool TryGetTask(IGH_DataAccess dataAccess, ref Func<CancellationToken, Task<T>> task);

        protected abstract void SetData(IGH_DataAccess dataAccess, T data);

        /// <summary>
        /// Sits between result delivery and SetData so subclasses can override it to record
        /// results, as the event-triggered base does for each iteration.
        /// </summary>
        protected virtual void SetDataInternal(IGH_DataAccess dataAccess, T data)
        {
            SetData(dataAccess, data);
        }

        /// <summary>
        /// With tasks enabled, Grasshopper solves twice: the pre-solve pass (true here) queues
        /// tasks and the second pass (false) collects results. With tasks disabled there is a
        /// single pass, and it is always the main one.
        /// </summary>
        protected bool IsMainPass => InPreSolve || !UseTasks;

        protected override void SolveInstance(IGH_DataAccess dataAccess)
        {
            if (IsMainPass)
            {
                // If the user is not logged in, the iteration ends before any task is built, so no
                // output is set.
                if (!this.CheckLoginStatus(logger))
                {
                    return;
                }

                Func<CancellationToken, Task<T>>? task = default;
                if (!TryGetTask(dataAccess, ref task))
                {
                    return;
                }
                if (UseTasks)
                {
                    TaskList.Add(Task.Run(() => task(CancelToken)));
                }
                else
                {
                    // This blocks the solve until the task completes, and no cancellation token is
                    // passed in this mode.
                    var result = AsyncHelper.RunSync(async () => await task(CancellationToken.None));
                    SetDataInternal(dataAccess, result);
                }
            }
            else
            {
                // GetSolveResults returns the queued task's result for this iteration, and output
                // is set only when that fetch succeeds.
                if (GetSolveResults(dataAccess, out T output))
                {
                    SetDataInternal(dataAccess, output);
                }
            }
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);
            this.AddZalsavexLoginToContextMenu(menu);
        }
    }
}
