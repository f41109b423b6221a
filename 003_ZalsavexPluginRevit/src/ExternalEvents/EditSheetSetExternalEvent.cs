/*
 * When the event executes, it opens the edit-changeset dialog through the orchestrator service and
 * logs any exception this throws instead of letting it escape.
 */
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Revit.Transactions;
using System;

namespace Zalsavex.Plugin.Revit.ExternalEvents;

internal class EditSheetSetExternalEvent : ExternalEventWrapper
{
    private static ILogger? logger;
    private static RevitTransactionsService? transactionsService;

    protected override void OnExecute(UIApplication app)
    {
        // Both static fields are resolved on the first execution and kept afterwards; the logger
        // is set before the try so the catch can use it.
        logger ??= PluginFacade.GetLogger<EditSheetSetExternalEvent>();
        transactionsService ??= PluginFacade.GetService<RevitTransactionsService>();
        
        try
        {
            // The orchestrator is looked up on each execution.
            PluginFacade.GetService<ExternalEventsOrchestratorService>().ShowEditChangesetDialog();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to edit Revit sheet set.");
        }
    }
}
