namespace Zalsavex.Plugin.Core.Streaming.Results
{
    public class CreateStreamTaskResult
    {
        /// <summary>
        /// Gets a value indicating whether a <see cref="StreamTask"/> should create a new DocumentAsset. If true, new
        /// asset ID is pointed to by <see cref="StreamingState"/>.
        /// </summary>
        public bool IsCreateDocumentAsset { get; }

        /// <summary>
        /// Gets a value indicating whether a <see cref="StreamTask"/> should create a new DocumentAssetInstance. For
        /// publishing a new DocumentAssetInstance, set this to true. This could be false if only the geometry in an
        /// instance is updated, with no new placements of the asset.
        /// </summary>
        public bool IsCreateDocumentAssetInstance { get; }

        /// <summary>
        /// Gets a value indicating whether a <see cref="StreamTask"/> should generate and set a new Document ID. This is
        /// set to true if we shouldn't expect an existing Document ID to exist in the object in a remote Rhino file.
        /// </summary>
        public bool IsGenerateDocumentId { get; }

        public IStreamTask StreamTask { get; }

        public CreateStreamTaskResult(bool isCreateDocumentAsset, bool isCreateDocumentAssetInstance,
            bool isGenerateDocumentId, IStreamTask streamTask)
        {
            IsCreateDocumentAsset = isCreateDocumentAsset;
            IsCreateDocumentAssetInstance = isCreateDocumentAssetInstance;
            IsGenerateDocumentId = isGenerateDocumentId;
            StreamTask = streamTask;
        }
    }
}
