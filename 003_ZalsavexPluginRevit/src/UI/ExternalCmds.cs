/*
 * Three ribbon commands follow one pattern: each lazily fetches a static logger for its own type,
 * resolves a service through PluginFacade and calls it for the current document. One disconnects
 * the document through the external events orchestrator, one reads metadata from Revit's active
 * document, and one writes storage for the active document state that DocumentStateManager tracks.
 * Any exception is logged, formatted into ErrorMessage with the command's name and shown in an OK
 * dialog, and Result is then still set to Succeeded.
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
    /// Disconnect document from ALMETIA handler.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DisconnectDocCmd : ExternalCommandBase
    {
        /// <summary>
        /// Command logger.
        /// </summary>
        private static ILogger logger;

        /// <inheritdoc/>
        public override void Execute()
        {
            // The logger is static, so the first Execute of this command type fetches it from
            // PluginFacade and every later instance reuses it.
            if (logger == null) logger = PluginFacade.GetLogger<DisconnectDocCmd>();
            try
            {
                var dispatcher = PluginFacade.GetService<ExternalEventsOrchestratorService>();

                dispatcher.DisconnectDocument(this.ExternalCommandData.Application.ActiveUIDocument.Document);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Exception in {nameof(DisconnectDocCmd)}.");

                // The format takes the command name as its only argument, and the same text is
                // both stored in ErrorMessage and shown in the dialog.
                this.ErrorMessage = string.Format(ErrorMessages.Exception_CommandError, nameof(DisconnectDocCmd));
                PluginFacade.GetService<ModalsHelper>().ShowOk(UIStrings.ErrorDialogTitle, this.ErrorMessage);
            }

            // This runs after both the normal path and the caught-exception path, so an error is
            // reported only through the log and the dialog, never through Result.
            this.Result = Autodesk.Revit.UI.Result.Succeeded;
        }
    }

    /// <summary>
    /// Read ALMETIA metadata.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ReadMetadataCmd : ExternalCommandBase
    {
        /// <summary>
        /// Command logger.
        /// </summary>
        private static ILogger logger;

        /// <inheritdoc/>
        public override void Execute()
        {
            if (logger == null) logger = PluginFacade.GetLogger<ReadMetadataCmd>();
            try
            {
                // The null-conditional yields null when there is no active UI document, so that
                // case reaches the check below instead of throwing.
                Document doc = this.ExternalCommandData.Application.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    logger.LogError("No active document; cannot read Zalsavex metadata.");
                    // Returning here leaves before the Succeeded assignment at the end, so this is
                    // the only path in this command that reports Failed.
                    this.Result = Autodesk.Revit.UI.Result.Failed;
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

            this.Result = Autodesk.Revit.UI.Result.Succeeded;
        }
    }

    /// <summary>
    /// Write ALMETIA metadata.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class WriteMetadataCmd : ExternalCommandBase
    {
        /// <summary>
        /// Command logger.
        /// </summary>
        private static ILogger logger;

        /// <inheritdoc/>
        public override void Execute()
        {
            if (logger == null) logger = PluginFacade.GetLogger<WriteMetadataCmd>();
            try
            {
                // This works on the active document state tracked by DocumentStateManager, not on
                // Revit's active UI document as the read command does.
                var doc = PluginFacade.GetService<DocumentStateManager>().Active;

                doc.WriteZalsavexStorage();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Exception in {nameof(WriteMetadataCmd)}.");

                this.ErrorMessage = string.Format(ErrorMessages.Exception_CommandError, nameof(WriteMetadataCmd));
                PluginFacade.GetService<ModalsHelper>().ShowOk(UIStrings.ErrorDialogTitle, this.ErrorMessage);
            }

            this.Result = Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
