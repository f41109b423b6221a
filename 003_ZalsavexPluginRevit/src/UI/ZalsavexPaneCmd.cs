/*
 * Toggles the plugin's dockable pane from the ribbon button. A pending UI refresh from the
 * late-load handler takes priority. Otherwise the pane must be both registered and created, and it
 * is then shown when hidden or hidden when shown. Early exits skip the final Result assignment,
 * and exceptions follow the shared log-then-dialog path.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.Integration.External;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.UI.Utilities;

namespace Zalsavex.Plugin.Revit.UI
{
    /// <summary>
    /// Show/Hide Zalsavex window handler.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ZalsavexPaneCmd : ExternalCommandBase
    {
        /// <summary>
        /// Command logger.
        /// </summary>
        private static ILogger logger;

        /// <inheritdoc/>
        public override void Execute()
        {
            if (logger == null) logger = PluginFacade.GetLogger<ZalsavexPaneCmd>();
            try
            {
                // When the late-load handler uses this click to process a pending UI refresh, the
                // pane is not toggled at all.
                if (PluginFacade.GetService<LateLoadHandler>().TryProcessPendingUIRefreshFromUserAction())
                {
                    return;
                }

                if (!DockablePane.PaneIsRegistered(PluginFacade.ZalsavexPaneId))
                {
                    logger.LogWarning("Zalsavex dockable pane is not registered.");
                    return;
                }

                // A registered pane may not exist yet, so a DockablePane is constructed only after
                // both checks pass.
                if (!DockablePane.PaneExists(PluginFacade.ZalsavexPaneId))
                {
                    logger.LogDebug("Zalsavex dockable pane is not created yet.");
                    return;
                }

                var pane = new DockablePane(PluginFacade.ZalsavexPaneId);
                if (!pane.IsShown())
                {
                    pane.Show();
                }
                else
                {
                    pane.Hide();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Exception in {nameof(ZalsavexPaneCmd)}.");

                this.ErrorMessage = string.Format(ErrorMessages.Exception_CommandError, nameof(ZalsavexPaneCmd));
                PluginFacade.GetService<ModalsHelper>().ShowOk(UIStrings.ErrorDialogTitle, this.ErrorMessage);
            }

            // The three early returns above never reach this line, so they leave Result at
            // whatever value it already had.
            this.Result = Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
