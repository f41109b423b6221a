/*
 * Toggles the Zalsavex dockable pane. A pending UI refresh that LateLoadHandler handles takes the
 * place of the toggle. Otherwise the pane must be registered and already created, and it is then
 * shown if hidden or hidden if shown. Exceptions are logged and shown in an OK dialog.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.Integration.External;
using Zalsavex.Plugin.UI.Utilities;

namespace Zalsavex.Plugin.Revit.UI;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class ZalsavexPaneCmd : ExternalCommandBase
{
    /// <summary>
    /// The logger is static and resolved once, on the first Execute.
    /// </summary>
    private static ILogger? logger;
    
    public override void Execute()
    {
        logger ??= PluginFacade.GetLogger<ZalsavexPaneCmd>();

        try
        {
            var lateLoadHandler = PluginFacade.GetService<LateLoadHandler>();

            // When the handler processes a pending refresh, the command returns without toggling.
            // The later early returns skip the toggle too. None of these return paths reach the
            // Result assignment at the end of Execute.
            if (lateLoadHandler.TryProcessPendingUIRefreshFromUserAction())
            {
                return;
            }
            
            // Try dockable pane
            if (!DockablePane.PaneIsRegistered(PluginFacade.ZalsavexPaneId))
            {
                logger.LogWarning("Zalsavex dockable pane is not registered.");
                return;
            }
            // A registered pane that has not been created yet is logged only at debug level and
            // left alone.
            if (!DockablePane.PaneExists(PluginFacade.ZalsavexPaneId))
            {
                logger.LogDebug("Zalsavex dockable pane is not created yet.");
                return;
            }

            var pane = new DockablePane(PluginFacade.ZalsavexPaneId);
            // Each run flips the pane's visibility, so the same command both opens and closes it.
            if (!pane.IsShown())
            {
                pane.Show();
            }
            else
            {
                pane.Hide();
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Exception in ZalsavexPaneCmd.");

            ErrorMessage = string.Format(ErrorMessages.Exception_CommandError, nameof(ZalsavexPaneCmd));
            var modals = PluginFacade.GetService<ModalsHelper>();
            modals.ShowOk(UIStrings.ErrorDialogTitle, ErrorMessage);
        }

        // Reached after the catch as well, so an exception still yields Succeeded.
        Result = Result.Succeeded;
    }
}
