namespace Zalsavex.Plugin.Rhino.Streaming.Results;

using System;
using global::Rhino.DocObjects;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Streaming.Results;

/// <summary>
/// Snapshot Rhino document data from a <see cref="CreateStreamTask"/>.
/// </summary>
public sealed class RhinoCreateStreamTaskResult : CreateStreamTaskResult
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RhinoCreateStreamTaskResult"/> class.
    /// </summary>
    /// <param name="rhinoDoc">The Rhino document the task was executed on.</param>
    /// <param name="isCreateDocumentAsset">Flag that reflects what streaming mode was used.</param>
    /// <param name="isGenerateDocumentId">Flag that reflects if streaming mode included generate a new NoodleDocumentId.</param>
    /// <param name="assetClearOptions">The Zalsavex asset clearing mode the task was configurated with,
    /// e.g. do not clear asset data, clear partially first or always fully clear.</param>
    /// <param name="documentAssetId">The Zalsavex asset Id created for document traits.</param>
    /// <param name="documentAssetName">The Zalsavex asset name created for document traits.</param>
    /// <param name="streamTask">The task that was executed casted to an interface.</param>
    public RhinoCreateStreamTaskResult(
        global::Rhino.RhinoDoc rhinoDoc,
        bool isCreateDocumentAsset,
        bool isGenerateDocumentId,
        AssetClearOptions assetClearOptions,
        Guid documentAssetId,
        string documentAssetName,
        IStreamTask streamTask)
        : base(isCreateDocumentAsset, isGenerateDocumentId, assetClearOptions, streamTask)
    {
        // The document is kept so later steps act on the document the task ran on, not on whatever
        // document is active then.
        this.Document = rhinoDoc;
        this.DocumentAssetId = documentAssetId;
        this.DocumentAssetName = documentAssetName;
    }

    /// <summary>
    /// Gets the Rhino document the stream task was executed on.
    /// </summary>
    public global::Rhino.RhinoDoc Document { get; }

    /// <summary>
    /// Gets the Zalsavex asset Id created for document traits.
    /// </summary>
    public Guid DocumentAssetId { get; }

    /// <summary>
    /// Gets the Zalsavex asset name created for document traits.
    /// </summary>
    public string DocumentAssetName { get; }
}
