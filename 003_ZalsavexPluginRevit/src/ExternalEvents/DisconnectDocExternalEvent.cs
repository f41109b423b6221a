/*
 * A Revit external-event handler that disconnects the active document. When it runs, it resolves
 * ExternalEventsOrchestratorService and passes it the active UI document's Document.
 */
using System;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Revit.Integration.External;

namespace Zalsavex.Plugin.Revit.ExternalEvents
{
    internal class DisconnectDocExternalEvent : ExternalEventWrapper
    {
        private static ILogger logger;

        protected override void OnExecute(UIApplication app)
        {
            try
            {
                var orchestratorService = PluginFacade.GetService<ExternalEventsOrchestratorService>();

                orchestratorService.DisconnectDocument(app.ActiveUIDocument.Document);
            }
            catch (Exception ex)
            {
                // Any failure, including a missing active document, is logged rather than
                // rethrown. The logger is resolved once and cached in a static field.
                if (logger == null)
                {
                    logger = PluginFacade.GetLogger<DisconnectDocExternalEvent>();
                }

                logger.LogError(ex, "Failed to disconnect active document.");
            }
        }
    }
}
