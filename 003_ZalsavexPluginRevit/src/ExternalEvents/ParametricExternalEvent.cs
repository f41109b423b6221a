/*
 * Adds a single argument slot to the external event. Raise(args) stores the value under a lock and
 * queues the event. Execute takes the value, clears the slot and passes it to the typed OnExecute.
 * Raising again before execution replaces the stored value, so only the latest argument is used.
 */
using System;
using Autodesk.Revit.UI;

namespace Zalsavex.Plugin.Revit.ExternalEvents
{
    internal abstract class ParametricExternalEvent<T> : ExternalEventWrapper
    {
        private readonly object lockObject;

        private T savedArgs;

        protected ParametricExternalEvent()
        {
            this.lockObject = new object();
            this.savedArgs = default(T);
        }

        public override void Execute(UIApplication app)
        {
            T args;

            lock (this.lockObject)
            {
                args = this.savedArgs;
                // Clearing the slot means each stored value runs once; an execution with nothing
                // stored receives default(T).
                this.savedArgs = default(T);
            }

            try
            {
                this.executing = true;
                this.OnExecute(app, args);
            }
            finally
            {
                this.executing = false;
            }
        }

        public void Raise(T args)
        {
            lock (this.lockObject)
            {
                this.savedArgs = args;
            }

            this.Raise();
        }

        /// <summary>
        /// While the event is queued or running, the new argument is dropped rather than stored.
        /// </summary>
        public void RaiseIfNotPending(T args)
        {
            if (!this.IsPending)
            {
                this.Raise(args);
            }
        }

        protected override void OnExecute(UIApplication app)
        {
            // Execute never reaches this method, because this class overrides Execute to call the
            // two-argument form.
            throw new InvalidOperationException("Parametric external event uses OnExecute with parameters.");
        }

        protected abstract void OnExecute(UIApplication app, T args);
    }
}
