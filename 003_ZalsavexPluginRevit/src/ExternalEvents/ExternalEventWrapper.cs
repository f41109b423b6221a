/*
 * Base class for Revit external-event handlers. The constructor registers the instance with
 * ExternalEvent.Create, and Raise queues the event. Revit later calls Execute, which runs
 * OnExecute with the executing flag set.
 */
using Autodesk.Revit.UI;
using Zalsavex.Plugin.Revit.Integration.External;

namespace Zalsavex.Plugin.Revit.ExternalEvents
{
    internal abstract class ExternalEventWrapper : ExternalEventHandlerBase
    {
        protected readonly ExternalEvent revitEvent;

        protected bool executing;

        /// <summary>
        /// Covers both the queued and the running state, so RaiseIfNotPending also skips raising
        /// while a run is in progress.
        /// </summary>
        public bool IsPending => revitEvent.IsPending || executing;
            
        protected ExternalEventWrapper()
        {
            this.revitEvent = ExternalEvent.Create(this);
        }

        public override void Execute(UIApplication uiApplication)
        {
            try
            {
                this.executing = true;
                this.OnExecute(uiApplication);
            }
            finally
            {
                // The flag is reset in finally so that an exception from OnExecute cannot leave
                // IsPending stuck at true.
                this.executing = false;
            }
        }

        public virtual void Raise()
        {
            this.revitEvent.Raise();
        }

        public virtual void RaiseIfNotPending()
        {
            if (!this.IsPending)
            {
                this.Raise();
            }
        }

        protected abstract void OnExecute(UIApplication app);
    }
}
