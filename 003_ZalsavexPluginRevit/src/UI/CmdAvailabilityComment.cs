/*
 * Two ribbon availability checks: one requires a valid active document, and the comment one
 * requires active document state with StreamEnabled.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.Revit.Integration.External;
using Zalsavex.Plugin.Revit.Managers;

namespace Zalsavex.Plugin.Revit.UI;

internal sealed class CmdAvailabilityDefault : ExternalCommandAvailabilityBase
{
    public override bool IsCommandAvailableImplementation(UIApplication applicationData, CategorySet selectedCategories)
    {
        return (RevitContext.ActiveDocument?.IsValidObject ?? false);
    }
}

internal sealed class CmdAvailabilityComment : ExternalCommandAvailabilityBase
{
    public override bool IsCommandAvailableImplementation(UIApplication applicationData, CategorySet selectedCategories)
    {
        var state = PluginFacade.GetService<DocumentStateManager>().Active;
        // The command is unavailable when there is no active state, not just when streaming is
        // off.
        return (state?.StreamEnabled ?? false);
    }
}
