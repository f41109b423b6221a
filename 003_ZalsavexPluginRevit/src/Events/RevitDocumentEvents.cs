/*
 * Routes Revit document and view events to a lifecycle manager, and turns document-change events
 * into incremental geometry streaming. The Subscribe methods attach handlers to two sources: the
 * controlled application for create, open, save, save-as, closing and closed, and the UI
 * application for changes, reload-latest, central synchronization and view activation, plus the
 * comment print suppression service. The Unsubscribe methods detach the same handlers. Nearly
 * every handler body runs inside TryCatchGuard, so a failure is logged as critical instead of
 * escaping into Revit. The change handler reads per-document state from DocumentStateManager and
 * either queues element ids in ModelData.ModifiedElements for later or passes added, modified and
 * deleted sets to GeometryPublishingService.Stream.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Revit.Comments;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Streaming;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Zalsavex.Plugin.Revit.Events;

/// <summary>
/// Handles Revit document events and coordinates document lifecycle management.
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="RevitDocumentEvents"/> class.
/// </remarks>
/// <param name="docLifecycleManager">Revit document lifecycle manager</param>
/// <param name="documentStateManager">Document state manager</param>
/// <param name="editModeChecker">Edit mode checker</param>
/// <param name="userCredentialsProvider">User credentials provider</param>
/// <param name="elementFilterProvider">Element filter provider</param>
/// <param name="geometryPublishingService">Geometry publishing service</param>
/// <param name="commentPrintSuppression">Comment print suppression service</param>
/// <param name="logger">Logger</param>
/// <exception cref="ArgumentNullException">Thrown if any of the parameters is null</exception>
internal sealed class RevitDocumentEvents(
  RevitDocumentLifecycleManager docLifecycleManager,
  DocumentStateManager documentStateManager,
  EditModeChecker editModeChecker,
  IUserCredentialsProvider userCredentialsProvider,
  ElementFilterProvider elementFilterProvider,
  GeometryPublishingService geometryPublishingService,
  CommentPrintSuppressionService commentPrintSuppression,
  ILogger<RevitDocumentEvents> logger
) {
  /// <summary>
  /// Each primary-constructor parameter is null-checked as it is captured, so a missing dependency
  /// fails at construction rather than inside an event handler, where TryCatchGuard would only log
  /// it.
  /// </summary>
  private readonly RevitDocumentLifecycleManager docLifecycleManager = docLifecycleManager.ThrowIfNull(nameof(docLifecycleManager));
  private readonly DocumentStateManager documentStateManager = documentStateManager.ThrowIfNull(nameof(documentStateManager));
  private readonly EditModeChecker editModeChecker = editModeChecker.ThrowIfNull(nameof(editModeChecker));
  private readonly IUserCredentialsProvider userCredentialsProvider = userCredentialsProvider.ThrowIfNull(nameof(userCredentialsProvider));
  private readonly ElementFilterProvider elementFilterProvider = elementFilterProvider.ThrowIfNull(nameof(elementFilterProvider));
  private readonly GeometryPublishingService geometryPublishingService = geometryPublishingService.ThrowIfNull(nameof(geometryPublishingService));
  private readonly CommentPrintSuppressionService commentPrintSuppression = commentPrintSuppression.ThrowIfNull(nameof(commentPrintSuppression));
  private readonly ILogger<RevitDocumentEvents> logger = logger.ThrowIfNull(nameof(logger));

  /// <summary>
  /// Attaches the lifecycle handlers exposed by the controlled application; detach them through
  /// UnsubscribeControlledApplication on this same instance so the removed delegates match the
  /// added ones.
  /// </summary>
  public void SubscribeControlledApplication(UIControlledApplication uiControlledApplication) {
    uiControlledApplication.ThrowIfNull(nameof(uiControlledApplication));

    uiControlledApplication.ControlledApplication.DocumentCreating += OnDocumentCreating;
    uiControlledApplication.ControlledApplication.DocumentCreated += OnDocumentCreated;
    uiControlledApplication.ControlledApplication.DocumentOpening += OnDocumentOpening;
    uiControlledApplication.ControlledApplication.DocumentOpened += OnDocumentOpened;
    uiControlledApplication.ControlledApplication.DocumentSaved += OnDocumentSaved;
    uiControlledApplication.ControlledApplication.DocumentSavedAs += OnDocumentSavedAs;
    uiControlledApplication.ControlledApplication.DocumentClosing += OnDocumentClosing;
    uiControlledApplication.ControlledApplication.DocumentClosed += OnDocumentClosed;
  }

  /// <summary>
  /// Also hands the Application to the comment print suppression service, so its subscriptions
  /// share the lifetime of these handlers.
  /// </summary>
  public void SubscribeUIApplication(UIApplication uiApplication) {
    uiApplication.ThrowIfNull(nameof(uiApplication));

    uiApplication.Application.DocumentChanged += OnDocumentChanged;
    uiApplication.Application.DocumentReloadedLatest += OnDocumentReloadedLatest;
    uiApplication.Application.DocumentSynchronizingWithCentral += OnDocumentSynchronizingWithCentral;
    uiApplication.Application.DocumentSynchronizedWithCentral += OnDocumentSynchronizedWithCentral;
    uiApplication.ViewActivated += OnViewActivated;
    commentPrintSuppression.Subscribe(uiApplication.Application);
  }

  /// <summary>
  /// Mirrors SubscribeControlledApplication handler for handler.
  /// </summary>
  public void UnsubscribeControlledApplication(UIControlledApplication uiControlledApplication) {
    uiControlledApplication.ThrowIfNull(nameof(uiControlledApplication));

    uiControlledApplication.ControlledApplication.DocumentCreating -= OnDocumentCreating;
    uiControlledApplication.ControlledApplication.DocumentCreated -= OnDocumentCreated;
    uiControlledApplication.ControlledApplication.DocumentOpening -= OnDocumentOpening;
    uiControlledApplication.ControlledApplication.DocumentOpened -= OnDocumentOpened;
    uiControlledApplication.ControlledApplication.DocumentSaved -= OnDocumentSaved;
    uiControlledApplication.ControlledApplication.DocumentSavedAs -= OnDocumentSavedAs;
    uiControlledApplication.ControlledApplication.DocumentClosing -= OnDocumentClosing;
    uiControlledApplication.ControlledApplication.DocumentClosed -= OnDocumentClosed;
  }

  /// <summary>
  /// Mirrors SubscribeUIApplication, including releasing the print suppression subscriptions.
  /// </summary>
  public void UnsubscribeUIApplication(UIApplication uiApplication) {
    uiApplication.ThrowIfNull(nameof(uiApplication));

    uiApplication.Application.DocumentChanged -= OnDocumentChanged;
    uiApplication.Application.DocumentReloadedLatest -= OnDocumentReloadedLatest;
    uiApplication.Application.DocumentSynchronizingWithCentral -= OnDocumentSynchronizingWithCentral;
    uiApplication.Application.DocumentSynchronizedWithCentral -= OnDocumentSynchronizedWithCentral;
    uiApplication.ViewActivated -= OnViewActivated;
    commentPrintSuppression.Unsubscribe(uiApplication.Application);
  }

  /// <summary>
  /// A null action does nothing. Any exception is logged at critical level with the handler name
  /// and then swallowed, so the Revit event callback always returns normally.
  /// </summary>
  private void TryCatchGuard(Action? guardedAction, [System.Runtime.CompilerServices.CallerMemberName] string callerName = "") {
    try {
      guardedAction?.Invoke();
    }
    catch (Exception exc) {
      logger.LogCritical(exc, "{HandlerName} exception.", callerName);
    }
  }

  /// <summary>
  /// Shared by OnDocumentCreated and OnDocumentOpened. CallerMemberName resolves to the calling
  /// handler here, and the name is forwarded explicitly so the guard logs that handler rather than
  /// this helper.
  /// </summary>
  private void HandleCreatedOrOpened(Document document, [System.Runtime.CompilerServices.CallerMemberName] string callerName = "") {
    TryCatchGuard(() => {
      logger.LogInformation("{HandlerName}, \"{DocumentTitle}\".", callerName, document?.Title);

      docLifecycleManager.HandleDocument(document);
    }, callerName);
  }

  /// <summary>
  /// Breadth-first walk that starts at changed MEP fittings and adds every MEP curve reachable
  /// through End connectors to modifiedIds, mutating the caller's set; addedIds is only read. For
  /// example, with fitting F1 modified, F1–pipe P1–fitting F2–pipe P2: P1 is added and F2 queued,
  /// then P2 is added. A curve already in modifiedIds fails the Add check, so the walk does not
  /// continue past it.
  /// </summary>
  private static void ExpandConnectedMepCurves(Document document, HashSet<ElementId> modifiedIds, HashSet<ElementId> addedIds) {
    var visited = new HashSet<ElementId>();
    var queue = new Queue<ElementId>();
    foreach (var id in modifiedIds) {
      if (IsMepFitting(document, id)) queue.Enqueue(id);
    }
    foreach (var id in addedIds) {
      if (IsMepFitting(document, id)) queue.Enqueue(id);
    }

    while (queue.Count > 0) {
      var fittingId = queue.Dequeue();
      // A fitting reachable from several curves, or present in both input sets, is expanded only
      // once.
      if (!visited.Add(fittingId)) continue;

      // Only End connectors are followed, both from the fitting to curves and from each newly
      // added curve to further fittings; other connector types never extend the walk.
      if (document.GetElement(fittingId) is FamilyInstance fitting)
        if (fitting.MEPModel?.ConnectorManager is ConnectorManager cm)
          foreach (Connector c in cm.Connectors)
            if (c.ConnectorType == ConnectorType.End)
              foreach (Connector conn in c.AllRefs)
                if (conn.Owner is MEPCurve curve && modifiedIds.Add(curve.Id))
                  if (curve.ConnectorManager is ConnectorManager curveCm)
                    foreach (Connector cc in curveCm.Connectors)
                      if (cc.ConnectorType == ConnectorType.End)
                        foreach (Connector cRef in cc.AllRefs)
                          if (cRef.Owner is FamilyInstance otherFitting && !visited.Contains(otherFitting.Id))
                            queue.Enqueue(otherFitting.Id);
    }
  }

  /// <summary>
  /// Any FamilyInstance whose MEPModel exposes a ConnectorManager counts; an id that resolves to no
  /// element yields false.
  /// </summary>
  private static bool IsMepFitting(Document document, ElementId id) => document.GetElement(id) is FamilyInstance fi && fi.MEPModel?.ConnectorManager is not null;

  /// <summary>
  /// Only logs; no state is touched until the document has been created.
  /// </summary>
  private void OnDocumentCreating(object sender, DocumentCreatingEventArgs args) {
    logger.LogDebug("{HandlerName}, the document is being created.", nameof(OnDocumentCreating));
  }

  /// <summary>
  /// Lifecycle work is deferred to the Created event, when the document is available.
  /// </summary>
  private void OnDocumentCreated(object sender, DocumentCreatedEventArgs args) => HandleCreatedOrOpened(args.Document);

  private void OnDocumentOpening(object sender, DocumentOpeningEventArgs args) {
    logger.LogDebug("{HandlerName}, the document is being opened.", nameof(OnDocumentOpening));
  }

  private void OnDocumentOpened(object sender, DocumentOpenedEventArgs args) => HandleCreatedOrOpened(args.Document);

  /// <summary>
  /// The title and status are logged before the status check, so failed saves are recorded too.
  /// </summary>
  private void OnDocumentSaved(object sender, DocumentSavedEventArgs e) {
    TryCatchGuard(() => {
      logger.LogInformation("{HandlerName}, \"{DocumentTitle}\" is saved. Status {Status}.", nameof(OnDocumentSaved), e.Document?.Title, e.Status);

      // HandleSave runs only for a save that succeeded.
      if (e is null || e.Status != RevitAPIPostEventStatus.Succeeded) return;

      docLifecycleManager.HandleSave(e.Document);
    }, nameof(OnDocumentSaved));
  }

  private void OnDocumentSavedAs(object sender, DocumentSavedAsEventArgs e) {
    TryCatchGuard(() => {
      logger.LogInformation("{HandlerName}, \"{DocumentTitle}\" is saved as. Status {Status}.", nameof(OnDocumentSavedAs), e?.Document?.Title, e?.Status);

      if (e is null || e.Status != RevitAPIPostEventStatus.Succeeded) return;

      // The original path is passed with the document, so the lifecycle manager receives both the
      // old and the new location.
      docLifecycleManager.HandleSaveAs(e?.Document, e?.OriginalPath);
    }, nameof(OnDocumentSavedAs));
  }

  private void OnDocumentChanged(object sender, DocumentChangedEventArgs e) {
    TryCatchGuard(() => {
      logger.LogDebug(
        "{HandlerName}, \"{DocumentTitle}\" is changed.",
        nameof(OnDocumentChanged),
        e.GetDocument()?.Title
      );

      // The document is read again after logging; a null document ends handling with a warning.
      Document? document = e.GetDocument();
      if (document == null) {
        logger.LogWarning("{HandlerName}: Document is null, skipping changed handling.", nameof(OnDocumentChanged));
        return;
      }

      // Changes to documents the state manager does not track are ignored, which avoids a lookup
      // failure in the indexer below.
      if (!documentStateManager.Documents.Contains(document)) {
        logger.LogWarning("{HandlerName}: Document is not stored in state manager, skipping changed handling.", nameof(OnDocumentChanged));
        return;
      }

      DocumentState? documentState = documentStateManager[document];

      // Nothing is recorded while no user is logged in, so those changes are neither queued nor
      // streamed.
      if (!userCredentialsProvider.IsUserLoggedIn || documentState is null) return;

      // Edit mode is decided from the transaction names in this change event.
      bool isInEditMode = editModeChecker.IsInEditMode(e!.GetTransactionNames());
      var filter = elementFilterProvider.ElementsAndTypesFilter;
      // Added and modified ids are filtered by MainFilter and copied into mutable sets so the MEP
      // expansion can add to the modified set.
      var modifiedElements = new HashSet<ElementId>(e!.GetModifiedElementIds(filter.MainFilter));
      var addedElements = new HashSet<ElementId>(e!.GetAddedElementIds(filter.MainFilter));

      // Runs before either branch, so queued and streamed sets both include the connected MEP
      // curves.
      ExpandConnectedMepCurves(document, modifiedElements, addedElements);

      // In edit mode the ids are only queued as modified; views, sheet sets and deletions are not
      // handled on this path.
      if (isInEditMode) {
        documentState.ModelData.ModifiedElements.UnionWith(modifiedElements);
        documentState.ModelData.ModifiedElements.UnionWith(addedElements);
        return;
      }

      // Views and sheet sets are refreshed before the streaming decision, so they are current even
      // when the change is only queued.
      documentState.Update3dViews();
      documentState.UpdateSheetSets();

      // When streaming is off, the connection was lost, or a resume is running, modified and added
      // ids are queued as modified. Deleted ids and the view visibility change are not queued on this path.
      if (!documentState.StreamEnabled
        || documentState.IsConnectionLostDuringStreaming
        || documentState.IsStreamingResumeInProgress) {

        documentState.ModelData.ModifiedElements.UnionWith(modifiedElements);
        documentState.ModelData.ModifiedElements.UnionWith(addedElements);
        return;
      }

      // Deleted ids are taken without MainFilter, unlike the added and modified ids.
      var deletedElements = e!.GetDeletedElementIds();
      // A visibility change in the publishing view adds the view itself to the modified set, so it
      // is streamed along with the elements.
      if (documentState.PublishViewManager.VisibilityChanged(e!)) {
        modifiedElements.Add(documentState.PublishViewManager.PublishingView.Id);
      }

      // The document state's cancellation token is passed, so cancelling its
      // CancellationTokenSource can stop this streaming work.
      geometryPublishingService.Stream(
        documentState,
        addedElements,
        modifiedElements,
        deletedElements.ToHashSet(),
        documentState.CancellationTokenSource.Token
      );
    }, nameof(OnDocumentChanged));
  }

  /// <summary>
  /// Runs while the document is still open, so the lifecycle manager can still read it.
  /// </summary>
  private void OnDocumentClosing(object sender, DocumentClosingEventArgs e) {
    TryCatchGuard(() => {
      logger.LogInformation("{HandlerName}, \"{DocumentTitle}\" is being closed.", nameof(OnDocumentClosing), e.Document?.Title);

      docLifecycleManager.HandleClosing(e.Document);
    }, nameof(OnDocumentClosing));
  }

  /// <summary>
  /// No document is passed on this path. Edit-mode tracking is reset before the lifecycle manager's
  /// closed handling.
  /// </summary>
  private void OnDocumentClosed(object sender, DocumentClosedEventArgs e) {
    TryCatchGuard(() => {
      logger.LogInformation("{HandlerName}, the document is closed.", nameof(OnDocumentClosed));

      editModeChecker.Reset();

      docLifecycleManager.HandleClosed();
    }, nameof(OnDocumentClosed));
  }

  /// <summary>
  /// The active view name is logged, but only the document is forwarded.
  /// </summary>
  private void OnViewActivated(object sender, ViewActivatedEventArgs e) {
    TryCatchGuard(() => {
      logger.LogInformation(
        "{HandlerName}, \"{ViewName}\" view is activated for document \"{DocumentTitle}\".",
        nameof(OnViewActivated),
        e.CurrentActiveView?.Name,
        e.Document.Title
      );

      docLifecycleManager.HandleViewActivated(e.Document);
    }, nameof(OnViewActivated));
  }

  /// <summary>
  /// Runs before synchronization, so there is no status to check; the options, including
  /// SaveLocalAfter, go to the lifecycle manager.
  /// </summary>
  private void OnDocumentSynchronizingWithCentral(object sender, DocumentSynchronizingWithCentralEventArgs e) {
    TryCatchGuard(() => {
      logger.LogInformation(
        "{HandlerName}, \"{DocumentTitle}\" synchronizing with central, SaveLocalAfter {SaveLocalAfter}.",
        nameof(OnDocumentSynchronizingWithCentral),
        e.Document?.Title,
        e.Options.SaveLocalAfter
      );

      docLifecycleManager.HandleSynchronizingWithCentral(e.Document, e.Options);
    }, nameof(OnDocumentSynchronizingWithCentral));
  }

  private void OnDocumentSynchronizedWithCentral(object sender, DocumentSynchronizedWithCentralEventArgs e) {
    TryCatchGuard(() => {
      logger.LogInformation("{HandlerName}, \"{DocumentTitle}\" synchronized with central. Status {Status}.", nameof(OnDocumentSynchronizedWithCentral), e.Document?.Title, e.Status);

      // Only a successful synchronization reaches HandleSynchronization.
      if (e is null || e.Status != RevitAPIPostEventStatus.Succeeded) return;

      docLifecycleManager.HandleSynchronization(e.Document);
    }, nameof(OnDocumentSynchronizedWithCentral));
  }

  private void OnDocumentReloadedLatest(object sender, DocumentReloadedLatestEventArgs e) {
    TryCatchGuard(() => {
      logger.LogInformation("{HandlerName}, \"{DocumentTitle}\" reloaded latest. Status {Status}.", nameof(OnDocumentReloadedLatest), e.Document?.Title, e.Status);

      // Only a successful reload reaches HandleReloadLatest.
      if (e is null || e.Status != RevitAPIPostEventStatus.Succeeded) return;

      docLifecycleManager.HandleReloadLatest(e.Document);
    }, nameof(OnDocumentReloadedLatest));
  }
}
