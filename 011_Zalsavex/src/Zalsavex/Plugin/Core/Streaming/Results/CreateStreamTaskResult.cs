/*
 * Immutable carrier that pairs a stream task with two flags, one about a document asset and one
 * about a document ID, plus the asset clear options to apply; the constructor stores every
 * argument unchecked.
 */
using Zalsavex.Plugin.Core.Models;

namespace Zalsavex.Plugin.Core.Streaming.Results;

public class CreateStreamTaskResult
{
    public bool IsCreateDocumentAsset { get; }
    public bool IsGenerateDocumentId { get; }
    public IStreamTask StreamTask { get; }
    public AssetClearOptions AssetClearOptions { get; }
    public CreateStreamTaskResult(
        bool isCreateDocumentAsset,
        bool isGenerateDocumentId,
        AssetClearOptions assetClearOptions,
        IStreamTask streamTask)
    {
        IsCreateDocumentAsset = isCreateDocumentAsset;
        IsGenerateDocumentId = isGenerateDocumentId;
        AssetClearOptions = assetClearOptions;
        StreamTask = streamTask;
    }
}
