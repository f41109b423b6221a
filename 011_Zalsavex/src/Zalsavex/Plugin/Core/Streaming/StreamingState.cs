/*
 * Holds the per-document streaming session: document and project identity, board, geometry asset
 * selection, stream and publish switches, and connection recovery flags. Several setters go
 * through SetProperty for change notification. Reset, ClearSessionState and ResetMetadata form a
 * layered reset that derived classes can extend. Storage data ties the state to a persisted
 * document id, and StorageDataSaveRequired reports when that tie is missing or stale.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;

namespace Zalsavex.Plugin.Core.Streaming;

public abstract class StreamingState : NotifyPropertyChangedBase
{
    private Guid? documentId;
    private DomainProject? project;
    private Guid boardId;
    private bool streamEnabled;
    private bool publishEnabled;
    private bool isConnectionLostDuringStreaming;
    private bool isStreamingResumeInProgress;
    protected DocumentStorageData? documentStorageData;
    protected readonly ILogger<StreamingState> logger;

    public abstract Guid? OrganizationId { get; set; }

    protected abstract string GetDefaultGeometryAssetName();

    public Guid? DocumentId
    {
        get => documentId;
        set => SetProperty(ref documentId, value);
    }

    public DomainProject? Project
    {
        get => project;
        set
        {
            // Also raises change notices for ProjectId and ProjectName, since both derive from the
            // project; setting an equal value raises nothing.
            if (project == value)
            {
                return;
            }

            project = value;
            OnChanged(nameof(Project));
            OnChanged(nameof(ProjectId));
            OnChanged(nameof(ProjectName));
        }
    }

    public long ProjectId => project?.ProjectId ?? 0;

    public string ProjectName => project?.ProjectName ?? string.Empty;

    public AssetSelectionSnapshot GeometryAsset => GeometrySelection.Snapshot;

    public AssetSelectionCoordinator GeometrySelection { get; }

    public Guid ProjectBoardId
    {
        get => boardId;
        set => SetProperty(ref boardId, value);
    }

    public bool StreamEnabled
    {
        get => streamEnabled;
        set => SetProperty(ref streamEnabled, value);
    }

    public bool PublishEnabled
    {
        get => publishEnabled;
        set => SetProperty(ref publishEnabled, value);
    }

    public bool HasStorageData { get; protected set; }

    /// <summary>
    /// True when no storage data is loaded or it belongs to another document; for example, data
    /// loaded for document A while DocumentId is now B requires a save.
    /// </summary>
    public bool StorageDataSaveRequired =>
        !HasStorageData || documentStorageData == null || documentStorageData.DocumentId != DocumentId;

    public bool IsClosing { get; set; }

    public bool IsConnectionLostDuringStreaming
    {
        get => isConnectionLostDuringStreaming;
        set => SetProperty(ref isConnectionLostDuringStreaming, value);
    }

    public bool IsStreamingResumeInProgress
    {
        get => isStreamingResumeInProgress;
        // Unlike the other flags, this setter raises no change notification.
        set => isStreamingResumeInProgress = value;
    }

    protected StreamingState(ILogger<StreamingState>? logger = null)
    {
        this.logger = logger ?? NullLogger<StreamingState>.Instance;
        // The default-name callback is a lambda, so this constructor does not call the abstract
        // GetDefaultGeometryAssetName itself.
        GeometrySelection = new AssetSelectionCoordinator(() => GetDefaultGeometryAssetName(), this.logger);
    }

    public DocumentStorageData GetStorageData()
    {
        // A null DocumentId is written as Guid.Empty, which SetStorageData reads back as no
        // storage data.
        return new DocumentStorageData
        {
            DocumentId = DocumentId ?? Guid.Empty,
        };
    }

    public void SetStorageData(DocumentStorageData storageData)
    {
        // Null or empty-id data clears the loaded data and the document id, which makes
        // StorageDataSaveRequired true.
        if (storageData == null || storageData.DocumentId == Guid.Empty)
        {
            HasStorageData = false;
            documentStorageData = null;
            ResetDocumentId();
            return;
        }

        HasStorageData = true;
        documentStorageData = storageData;
        DocumentId = storageData.DocumentId;
        logger.LogInformation("Document storage data is loaded: {StorageData}", storageData.ToString());
    }

    public override string ToString() =>
        $"project {ProjectName} ({ProjectId}), board id: {ProjectBoardId}, geometry asset id: {GeometryAsset.Id}, document id: {DocumentId}";

    public virtual void Reset()
    {
        // Clears session flags and metadata first, then the project; DocumentId and storage data
        // are kept.
        ClearSessionState();
        Project = null;
    }

    protected virtual void ClearSessionState()
    {
        StreamEnabled = false;
        PublishEnabled = false;
        IsConnectionLostDuringStreaming = false;
        IsStreamingResumeInProgress = false;
        ResetMetadata();
    }

    public virtual void ResetMetadata()
    {
        // Clearing through the coordinator with a DocumentReset reason keeps GeometryAsset in step
        // with the reset.
        GeometrySelection.Apply(AssetSelectionIntent.Clear(AssetSelectionChangeReason.DocumentReset));
        ProjectBoardId = Guid.Empty;
    }

    public void ResetDocumentId()
    {
        DocumentId = null;
        logger.LogInformation("Document id is reset to null.");
    }
}
