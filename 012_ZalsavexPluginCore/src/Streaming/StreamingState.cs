/*
 * Base for per-document streaming state that raises property-change notifications. It holds the
 * document id, project, board, geometry selection and streaming flags. It also links the document
 * id to stored document data: SetStorageData loads or clears that data, and
 * StorageDataSaveRequired reports when the stored copy no longer matches. Reset clears the session
 * flags and metadata and then the project. Derived classes supply the organization id and the
 * default geometry asset name.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Zalsavex.Plugin.Core.Extensions;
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

    public abstract Guid? OrganizationId { get; set; }

    public Guid? DocumentId
    {
        get => documentId;
        set => SetProperty(ref documentId, value);
    }

    /// <summary>
    /// Uses a custom setter because ProjectId and ProjectName derive from the project and must be
    /// announced with it.
    /// </summary>
    public DomainProject? Project
    {
        get => project;
        set
        {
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

    /// <summary>
    /// Falls back to zero when there is no project.
    /// </summary>
    public long ProjectId => project?.ProjectId ?? 0;

    public string ProjectName => project?.ProjectName ?? "";

    public AssetSelectionSnapshot GeometryAsset => GeometrySelection.Snapshot;

    /// <summary>
    /// Single authority for geometry asset selection. Consumers observe <see cref="AssetSelectionCoordinator.Changed"/>
    /// or read <see cref="AssetSelectionCoordinator.Snapshot"/>; they do not write the snapshot directly.
    /// </summary>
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
    /// True when nothing was loaded or when the current DocumentId differs from the loaded one. For
    /// example, if data is loaded for document A and ResetDocumentId then sets DocumentId to null,
    /// a save is required.
    /// </summary>
    public bool StorageDataSaveRequired =>
        !HasStorageData || documentStorageData == null || documentStorageData.DocumentId != DocumentId;

    public bool IsClosing { get; set; }

    /// <summary>
    /// Connection to the backend was lost while Streaming.<br/>
    /// </summary>
    public bool IsConnectionLostDuringStreaming
    {
        get => isConnectionLostDuringStreaming;
        set => SetProperty(ref isConnectionLostDuringStreaming, value);
    }

    /// <summary>
    /// Streaming Resume is in Progress.<br/>
    /// 1. When connection to the RTM server is restored after connection loss. </summary>
    public bool IsStreamingResumeInProgress
    {
        get => isStreamingResumeInProgress;
        // A plain field write with no change notification, unlike the other flags.
        set => isStreamingResumeInProgress = value;
    }



    protected DocumentStorageData? documentStorageData;
    protected readonly ILogger<StreamingState> logger;

    protected StreamingState(ILogger<StreamingState>? logger = null)
    {
        this.logger = logger ?? NullLogger<StreamingState>.Instance;
        // The lambda defers the abstract call until the coordinator invokes it, rather than
        // calling a derived override during base construction.
        GeometrySelection = new AssetSelectionCoordinator(() => GetDefaultGeometryAssetName(), this.logger);
    }

    protected abstract string GetDefaultGeometryAssetName();

    /// <summary>
    /// Builds fresh data from DocumentId, using Guid.Empty when it is null; it does not return the
    /// loaded copy.
    /// </summary>
    public DocumentStorageData GetStorageData()
    {
        return new DocumentStorageData {DocumentId = DocumentId ?? Guid.Empty};
    }

    public void SetStorageData(DocumentStorageData? storageData)
    {
        // Missing data or an empty id counts as no data: the flag and the loaded copy are cleared,
        // and DocumentId is reset to null.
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
        logger.LogInformation($"Document storage data is loaded: {{StorageData}}", storageData.ToString());
    }

    public override string ToString()
    {
        return
            $"project {ProjectName} ({ProjectId}), board id: {ProjectBoardId}, geometry asset id: {GeometryAsset.Id}, document id: {DocumentId}";
    }

    public virtual void Reset()
    {
        // Session state is cleared before the project, so observers of Project see the flags
        // already reset.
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
        // Goes through the coordinator, the only writer of the selection, with DocumentReset as
        // the reason.
        GeometrySelection.Apply(AssetSelectionIntent.Clear(AssetSelectionChangeReason.DocumentReset));
        ProjectBoardId = Guid.Empty;
    }

    public void ResetDocumentId()
    {
        DocumentId = null;
        logger.LogInformation($"Document id is reset to null.");
    }
}
