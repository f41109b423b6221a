using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Revit.Integration.External;
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.Revit.Managers;

namespace Zalsavex.Plugin.Revit.UI
{
    /// <summary>
    /// Command Availabilities for the various Ribbon Buttons
    /// </summary>
    /// <remarks>
    /// The ExternalCommandAvailability allows us to specify when the Ribbon buttons
    /// are active and when they are greyed out. In this case the buttons are active
    /// while a valid document is open.
    /// </remarks>
    /// <seealso cref="IExternalCommandAvailability" />
    internal sealed class CmdAvailabilityDefault : ExternalCommandAvailabilityBase
    {
        public override bool IsCommandAvailableImplementation(UIApplication applicationData, CategorySet selectedCategories)
        {
            // Buttons are greyed out unless the active document exists and its Revit object is
            // still valid.
            return RevitContext.ActiveDocument?.IsValidObject ?? false;
        }
    }

    internal sealed class CmdAvailabilityComment : ExternalCommandAvailabilityBase
    {
        public override bool IsCommandAvailableImplementation(UIApplication applicationData, CategorySet selectedCategories)
        {
            // Comment commands need an active document state with streaming enabled; with no state
            // they are unavailable.
            return PluginFacade.GetService<DocumentStateManager>().Active?.StreamEnabled ?? false;
        }
    }
}
