/*
 * Places a comment interactively in the active document state tracked by DocumentStateManager. It
 * uses the same lazy static logger and log-then-dialog error handling as the other ribbon
 * commands, and Result ends as Succeeded either way.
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
    /// Place comment handler.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class PlaceCommentCmd : ExternalCommandBase
    {
        /// <summary>
        /// Command logger.
        /// </summary>
        private static ILogger logger;

        /// <inheritdoc/>
        public override void Execute()
        {
            if (logger == null) logger = PluginFacade.GetLogger<PlaceCommentCmd>();
            try
            {
                var dispatcher = PluginFacade.GetService<DocumentStateManager>();

                // The whole interactive placement runs within this call, and any exception from it
                // is caught, logged and shown below.
                dispatcher.Active.CommentsManager.PlaceCommentInteractive();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"{nameof(PlaceCommentCmd)} exception.");

                this.ErrorMessage = string.Format(ErrorMessages.Exception_CommandError, nameof(PlaceCommentCmd));
                PluginFacade.GetService<ModalsHelper>().ShowOk(UIStrings.ErrorDialogTitle, this.ErrorMessage);
            }

            // This is set after the catch as well, so a failed placement still reports Succeeded
            // to Revit once the dialog is closed.
            this.Result = Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
