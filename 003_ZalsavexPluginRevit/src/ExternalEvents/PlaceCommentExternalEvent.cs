/*
 * A Revit external-event handler that starts interactive comment placement. It resolves
 * DocumentStateManager when it runs and calls the comments manager of the active document.
 * Failures are logged through a lazily cached static logger. They are also reported to the user in
 * an OK dialog whose text comes from ErrorMessages.Exception_CommandError.
 */
using System;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.Integration.External;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.UI.Utilities;

namespace Zalsavex.Plugin.Revit.ExternalEvents
{
    internal class PlaceCommentExternalEvent : ExternalEventWrapper
    {
        private static ILogger logger;

        protected override void OnExecute(UIApplication app)
        {
            try
            {
                var documentStateManager = PluginFacade.GetService<DocumentStateManager>();

                documentStateManager.Active.CommentsManager.PlaceCommentInteractive();
            }
            catch (Exception ex)
            {

                if (logger == null)
                {
                    logger = PluginFacade.GetLogger<PlaceCommentExternalEvent>();
                }

                logger.LogError(ex, "PlaceCommentExternalEvent exception.");
                // The handler's name fills the message's format placeholder.
                string msg = string.Format(ErrorMessages.Exception_CommandError, "PlaceCommentExternalEvent");
                var modalsHelper = PluginFacade.GetService<ModalsHelper>();
                modalsHelper.ShowOk(UIStrings.ErrorDialogTitle, msg);
            }
        }
    }
}
