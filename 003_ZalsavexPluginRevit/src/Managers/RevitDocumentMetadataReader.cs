/*
 * Reads the metadata stored in a Revit document into a fresh DocumentStorageData and logs it. It
 * then logs the in-memory state kept for that document, if one exists, so the two can be compared
 * in the log. Nothing read here is written back to the document state.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Revit.Metadata;

namespace Zalsavex.Plugin.Revit.Managers
{
    /// <summary>Reads the stored document metadata from a Revit document and logs it.</summary>
    internal sealed class RevitDocumentMetadataReader
    {
        private readonly DocumentStorageSerializer documentStorageSerializer;
        private readonly DocumentStateManager documentStateManager;
        private readonly ILogger<RevitDocumentMetadataReader> logger;

        public RevitDocumentMetadataReader(
            DocumentStorageSerializer documentStorageSerializer,
            DocumentStateManager documentStateManager,
            ILogger<RevitDocumentMetadataReader> logger)
        {
            this.documentStorageSerializer = documentStorageSerializer.ThrowIfNull();
            this.documentStateManager = documentStateManager.ThrowIfNull();
            this.logger = logger.ThrowIfNull();
        }

        public void ReadFromDocument(Document document)
        {
            document.ThrowIfNull();

            // A new instance is used on each call, so the logged metadata comes only from this
            // read.
            var documentStorage = new DocumentStorageData();
            if (documentStorageSerializer.TryRead(documentStorage, document))
            {
                logger.LogInformation("Read document metadata, {Metadata}.", documentStorage.ToString());
            }
            else
            {
                // A failed read is only logged. The state check below still runs.
                logger.LogError(
                    "Failed to read document metadata from document \"{Title}\".",
                    document.Title);
            }

            // HasState is tested before the indexer so that a document with no streaming state is
            // reported instead of being looked up.
            if (documentStateManager.HasState(document))
            {
                logger.LogInformation(
                    "Metadata in document state, {Metadata}.",
                    documentStateManager[document].ToString());
            }
            else
            {
                logger.LogInformation(
                    "No Zalsavex streaming state for document \"{Title}\"; file metadata was read only.",
                    document.Title);
            }
        }
    }
}
