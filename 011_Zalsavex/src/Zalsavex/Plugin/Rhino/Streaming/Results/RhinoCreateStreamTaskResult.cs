/*
 * Carries a create-stream outcome plus the Rhino document it applies to and that document asset's
 * id and name, handing the flags, clear options and stream task to the base result.
 */
using Zalsavex.Plugin.Core.Enums;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Streaming.Results;
using Rhino;
using System;

namespace Zalsavex.Plugin.Rhino.Streaming.Results
{
    /// <summary>
    /// Defines the outcome for a create stream operation.
    /// </summary>
    public sealed class RhinoCreateStreamTaskResult : CreateStreamTaskResult
    {
        public RhinoDoc Document { get; }
        public Guid DocumentAssetId { get; }
        public string DocumentAssetName { get; }

        /// <summary>
        /// Stores each Rhino-specific argument as given, without null checks, so Document and
        /// DocumentAssetName are null if callers pass null.
        /// </summary>
        public RhinoCreateStreamTaskResult(RhinoDoc rhinoDoc, bool isCreateDocumentAsset, bool isGenerateDocumentId, AssetClearOptions assetClearOptions, Guid documentAssetId, string documentAssetName, IStreamTask streamTask) : base(isCreateDocumentAsset, isGenerateDocumentId, assetClearOptions, streamTask)
        {
            Document = rhinoDoc;
            DocumentAssetId = documentAssetId;
            DocumentAssetName = documentAssetName;
        }
    }
}
