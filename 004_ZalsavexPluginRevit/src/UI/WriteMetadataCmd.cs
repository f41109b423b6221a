/*
 * Writes the active document state's Zalsavex storage when the command runs. An exception is
 * logged and shown in an OK dialog, and the command still reports success.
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
public class WriteMetadataCmd : ExternalCommandBase
{
    /// <summary>
    /// The logger is static, so it is resolved on the first Execute and reused by every later
    /// instance.
    /// </summary>
    private static ILogger? logger;
    
    public override void Execute()
    {
        logger ??= PluginFacade.GetLogger<WriteMetadataCmd>();

        try
        {
            var manager = PluginFacade.GetService<DocumentStateManager>();
            
            manager.Active.WriteZalsavexStorage();
        }
        catch (Exception e)
        {
            logger.LogError(e, "Exception in WriteMetadataCmd.");

            // The formatted error text goes both to ErrorMessage and to the modal dialog.
            ErrorMessage = string.Format(ErrorMessages.Exception_CommandError, nameof(WriteMetadataCmd));
            var modals = PluginFacade.GetService<ModalsHelper>();
            modals.ShowOk(UIStrings.ErrorDialogTitle, ErrorMessage);
        }

        // This is reached after the catch too, so Revit always receives Succeeded from this
        // command.
        Result = Result.Succeeded;
    }
}
