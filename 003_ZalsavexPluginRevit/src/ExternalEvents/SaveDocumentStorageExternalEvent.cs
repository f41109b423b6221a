/*
 * When the event executes, it writes the plugin's storage into the active document; on failure, it
 * logs the exception and shows an OK dialog with a formatted command-error message.
 */
using Autodesk.Revit.UI;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.UI.Utilities;
using Microsoft.Extensions.Logging;
using System;
using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.Revit.ExternalEvents
{
    internal class SaveDocumentStorageExternalEvent : ExternalEventWrapper
    {
        private static ILogger? logger;

        protected override void OnExecute(UIApplication app)
        {
            try
            {
                // The manager is resolved on each execution, so the document that is active at
                // that moment gets written.
                PluginFacade.GetService<DocumentStateManager>().Active.WriteZalsavexStorage();
            }
            catch (Exception ex)
            {
                logger ??= PluginFacade.GetLogger<SaveDocumentStorageExternalEvent>();
                logger.LogError(ex, "SaveMetadataExternalEvent exception.");
                // The event's name fills the error-message template.
                var message = string.Format(ErrorMessages.Exception_CommandError, "SaveDocumentStorageExternalEvent");
                PluginFacade.GetService<ModalsHelper>().ShowOk(UIStrings.ErrorDialogTitle, message);
            }
        }
    }
}
