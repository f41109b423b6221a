/*
 * Starts interactive comment placement through the comments manager of the active document state.
 * Any exception is logged and reported in an OK dialog, and the command still reports success.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.Integration.External;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.UI.Utilities;

namespace Zalsavex.Plugin.Revit.UI;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class PlaceCommentCmd : ExternalCommandBase
{
    /// <summary>
    /// The logger is static, so it is fetched on the first Execute and shared by every later
    /// instance of this command.
    /// </summary>
    private static ILogger? logger;

    public override void Execute()
    {
        logger ??= PluginFacade.GetLogger<PlaceCommentCmd>();

        try
        {
            var manager = PluginFacade.GetService<DocumentStateManager>();
            
            manager.Active.CommentsManager.PlaceCommentInteractive();
        }
        catch (Exception e)
        {
            logger.LogError(e, "PlaceCommentCmd exception.");
            
            // ErrorMessage is set even though the command ends as Succeeded, and the same text is
            // shown to the user in the dialog.
            ErrorMessage = string.Format(ErrorMessages.Exception_CommandError, nameof(PlaceCommentCmd));
            var modals = PluginFacade.GetService<ModalsHelper>();
            modals.ShowOk(UIStrings.ErrorDialogTitle, ErrorMessage);
        }

        // This runs after the catch as well, so a failure is never reported back to Revit as a
        // failed command.
        Result = Result.Succeeded;
    }
}
