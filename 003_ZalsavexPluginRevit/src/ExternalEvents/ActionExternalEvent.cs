/*
 * Runs any delegate through the external-event mechanism: Raise stores the action and then calls
 * the base Raise, and OnExecute invokes whatever action was stored, doing nothing if none was.
 */
using Autodesk.Revit.UI;
using System;

namespace Zalsavex.Plugin.Revit.ExternalEvents
{
    internal class ActionExternalEvent : ExternalEventWrapper
    {
        private Action? action;

        protected override void OnExecute(UIApplication app)
        {
            action?.Invoke();
        }
        public void Raise(Action actionToExecute)
        {
            action = actionToExecute;
            Raise();
        }
    }
}
