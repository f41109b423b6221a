/*
 * Two Revit commands work on the active document. One detaches the document through the
 * external-events orchestrator, and the other reads the plugin's metadata from it with
 * RevitDocumentMetadataReader. Both get their services from PluginFacade and use a static logger
 * that is created lazily. Any exception becomes a logged error and an OK dialog, so it never
 * propagates out of Execute.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.Revit.Integration.External;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.UI.Utilities;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Revit.UI;

[Regeneration(RegenerationOption.Manual)]
[Transaction(TransactionMode.Manual)]
public class DisconnectDocCmd : ExternalCommandBase
{
    /// <summary>
    /// Shared by every instance of the command; the first Execute creates it and later runs reuse
    /// it.
    /// </summary>
    private static ILogger? logger;

    public override void Execute()
    {
        logger ??= PluginFacade.GetLogger<DisconnectDocCmd>();

        try
        {
            PluginFacade.GetService<ExternalEventsOrchestratorService>().DisconnectDocument(this.ExternalCommandData.Application.ActiveUIDocument.Document);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Exception in DisconnectDocCmd.");
            this.ErrorMessage = string.Format(ErrorMessages.Exception_CommandError, nameof(DisconnectDocCmd));
            PluginFacade.GetService<ModalsHelper>().ShowOk(UIStrings.ErrorDialogTitle, this.ErrorMessage);
        }

        // This line runs both after a normal run and after a caught exception, so either way the
        // command reports Succeeded.
        this.Result = Result.Succeeded;
    }
}

[Regeneration(RegenerationOption.Manual)]
[Transaction(TransactionMode.Manual)]
public class ReadMetadataCmd : ExternalCommandBase
{
    private static ILogger? logger;

    public override void Execute()
    {
        logger ??= PluginFacade.GetLogger<ReadMetadataCmd>();

        try
        {
            Document? doc = this.ExternalCommandData.Application.ActiveUIDocument?.Document;
            // With no document open, the command returns Failed at once. It shows no dialog and
            // skips the Succeeded assignment at the end.
            if (doc == null)
            {
                logger.LogError("No active document; cannot read Zalsavex metadata.");
                this.Result = Result.Failed;
                return;
            }

            PluginFacade.GetService<RevitDocumentMetadataReader>().ReadFromDocument(doc);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Exception in ReadAlmetiaMetadata.");
            this.ErrorMessage = string.Format(ErrorMessages.Exception_CommandError, nameof(ReadMetadataCmd));
            PluginFacade.GetService<ModalsHelper>().ShowOk(UIStrings.ErrorDialogTitle, this.ErrorMessage);
        }

        this.Result = Result.Succeeded;
    }
}
