/*
 * Bundles a created stream task with the choices made alongside it: whether a document asset is
 * created, whether a document id is generated, and which asset-clear options apply.
 */
using Zalsavex.Plugin.Core.Models;

namespace Zalsavex.Plugin.Core.Streaming.Results;

public class CreateStreamTaskResult
{
    public CreateStreamTaskResult(bool isCreateDocumentAsset, bool isGenerateDocumentId, AssetClearOptions assetClearOptions, IStreamTask streamTask)
    {
        IsCreateDocumentAsset = isCreateDocumentAsset;
        IsGenerateDocumentId = isGenerateDocumentId;
        AssetClearOptions = assetClearOptions;
        StreamTask = streamTask;
    }

    public bool IsCreateDocumentAsset { get; }

    public bool IsGenerateDocumentId { get; }

    public IStreamTask StreamTask { get; }

    public AssetClearOptions AssetClearOptions { get; }
}
