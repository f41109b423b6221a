/*
 * Collects Rhino document changes into pending sets and streams them in batches when Rhino goes
 * idle. Object, layer-visibility, instance-definition and material events fill three collections:
 * asset objects, changed objects keyed by id, and deleted ids. On each idle tick,
 * ScheduleConversionQueue converts the pending sets against the stored document snapshot, streams
 * the result through the publishing service and clears the sets. CheckDocumentUnits then publishes
 * any unit or display-precision change recorded by the document events. The collecting handlers
 * skip events while an import runs or streaming or event collection is off, and the idle handler
 * discards anything pending during an import.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Rhino.Extensions;
using Zalsavex.Plugin.Rhino.Extracting;
using Zalsavex.Plugin.Rhino.Streaming;
using Zalsavex.Plugin.Rhino.Utilities;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Zalsavex.Plugin.Rhino.Managers;

/// <summary>
/// The constructor attaches handlers to static Rhino events, so an instance keeps receiving events
/// and stays reachable until UnsubscribeEvents is called.
/// </summary>
internal sealed class RhinoEventsManager
{
  private readonly ILogger<RhinoEventsManager> logger;
  private readonly IUserCredentialsProvider userCredentialsProvider;
  private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
  private readonly RhinoStreamingState streamingState;
  private readonly RhinoDocConverter rhinoDocConverter;
  private readonly GeometryPublishingService geometryPublishingService;

  /// <summary>
  /// Set by IgnoreBlockEditorEvents when the block edit command is seen, and cleared only once no
  /// "Block Edit" window remains. OnModifyObjectAttributes reads it directly without refreshing it.
  /// </summary>
  private bool inBlockEditor;
  /// <summary>
  /// Set by Esc during the Insert command. The next idle tick that finds pending changes discards
  /// the whole batch and resets this flag.
  /// </summary>
  private bool dropConversions;
  /// <summary>
  /// The unit system and precision baseline comes from NewDocument or EndOpenDocument.
  /// OnDocumentPropertiesChanged compares against it and then moves it to the new values.
  /// </summary>
  private UnitSystem documentUnits;
  private int documentDistanceDisplayPrecision;
  /// <summary>
  /// Raised by a property change and consumed by the next CheckDocumentUnits call.
  /// </summary>
  private bool documentUnitsChanged;
  /// <summary>
  /// Accumulates with |= so a later precision-only change before idle cannot hide an earlier unit
  /// system change.
  /// </summary>
  private bool documentUnitSystemChanged;
  /// <summary>
  /// Set by the scaling event and cleared on every idle tick, whether or not a unit change is
  /// pending.
  /// </summary>
  private bool documentWasScaled;

  /// <summary>
  /// HandleEvent moves an id between docObjects and deletedIds, but the visibility handlers only
  /// add to one of them. Later entries for the same id overwrite earlier ones in docObjects.
  /// </summary>
  private readonly List<CommonObject> assetObjects = [];
  private readonly Dictionary<Guid, CommonObject> docObjects = [];
  private readonly HashSet<Guid> deletedIds = [];

  public RhinoEventsManager(
    GeometryPublishingService geometryPublishingService,
    IUserCredentialsProvider userCredentialsProvider,
    RhinoStreamingState streamingState,
    RhinoDocConverter rhinoDocConverter,
    IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
    ILogger<RhinoEventsManager> logger)
  {
    this.geometryPublishingService = geometryPublishingService;
    this.userCredentialsProvider = userCredentialsProvider;
    this.streamingState = streamingState;
    this.rhinoDocConverter = rhinoDocConverter;
    this.coreOptionsMonitor = coreOptionsMonitor;
    this.logger = logger ?? NullLogger<RhinoEventsManager>.Instance;

    // Subscribing here means a second call to SubscribeEvents would attach every handler twice.
    SubscribeEvents();
  }

  public void SubscribeEvents()
  {
    RhinoApp.EscapeKeyPressed += OnEscKeyPressed;
    RhinoApp.Idle += OnRhinoIdle;
    RhinoDoc.AddRhinoObject += OnAddRhinoObject;
    RhinoDoc.CloseDocument += OnCloseDocument;
    RhinoDoc.DeleteRhinoObject += OnDeleteRhinoObject;
    RhinoDoc.DocumentPropertiesChanged += OnDocumentPropertiesChanged;
    RhinoDoc.EndOpenDocument += OnEndOpenDocument;
    RhinoDoc.InstanceDefinitionTableEvent += OnInstanceTableChanged;
    RhinoDoc.LayerTableEvent += OnLayerTableEvent;
    RhinoDoc.MaterialTableEvent += MaterialTableEvent;
    RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;
    // Both handlers run for the same event, in subscription order. The first reacts only to
    // visibility toggles, and the second records the object as modified.
    RhinoDoc.ModifyObjectAttributes += OnAfterModifyObjectAttributes;
    RhinoDoc.NewDocument += OnNewDocument;
    RhinoDoc.UndeleteRhinoObject += OnUndeleteRhinoObject;

    // On versions older than 7.20 the scaling event is never attached. documentWasScaled then
    // stays false, and every unit system change is treated as unscaled.
    if (RhinoApp.Version >= new Version(7, 20))
    {
      RhinoDoc.UnitsChangedWithScaling += OnUnitsChangedWithScaling;
    }
  }

  public void UnsubscribeEvents()
  {
    RhinoApp.EscapeKeyPressed -= OnEscKeyPressed;
    RhinoApp.Idle -= OnRhinoIdle;
    RhinoDoc.AddRhinoObject -= OnAddRhinoObject;
    RhinoDoc.CloseDocument -= OnCloseDocument;
    RhinoDoc.DeleteRhinoObject -= OnDeleteRhinoObject;
    RhinoDoc.DocumentPropertiesChanged -= OnDocumentPropertiesChanged;
    RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
    RhinoDoc.InstanceDefinitionTableEvent -= OnInstanceTableChanged;
    RhinoDoc.LayerTableEvent -= OnLayerTableEvent;
    RhinoDoc.MaterialTableEvent -= MaterialTableEvent;
    RhinoDoc.ModifyObjectAttributes -= OnModifyObjectAttributes;
    RhinoDoc.ModifyObjectAttributes -= OnAfterModifyObjectAttributes;
    RhinoDoc.NewDocument -= OnNewDocument;
    RhinoDoc.UndeleteRhinoObject -= OnUndeleteRhinoObject;

    if (RhinoApp.Version >= new Version(7, 20))
    {
      RhinoDoc.UnitsChangedWithScaling -= OnUnitsChangedWithScaling;
    }
  }

  private void OnAddRhinoObject(object? sender, RhinoObjectEventArgs e)
  {
    HandleEvent(e.TheObject, DomainChangeType.Create);
  }

  private void OnDeleteRhinoObject(object? sender, RhinoObjectEventArgs e)
  {
    HandleEvent(e.TheObject, DomainChangeType.Delete);
  }

  private void OnAfterModifyObjectAttributes(object? sender, RhinoModifyObjectAttributesEventArgs e)
  {
    HandleEvent(e.RhinoObject, DomainChangeType.Modify);
  }

  private void OnUndeleteRhinoObject(object? sender, RhinoObjectEventArgs e)
  {
    // An undeleted object is queued as a create, which also removes its id from deletedIds.
    HandleEvent(e.TheObject, DomainChangeType.Create);
  }

  private void OnEscKeyPressed(object? sender, EventArgs e)
  {
    // Esc only marks a drop while the Insert command is active, so objects added by a cancelled
    // insert are not streamed.
    if (RhinoCommandsStateTracker.InInsertCommand)
    {
      dropConversions = true;
    }
  }

  private void OnRhinoIdle(object? sender, EventArgs e)
  {
    // Pending changes are discarded on every idle tick during an import, so nothing collected then
    // is streamed afterwards.
    if (streamingState.ImportInProgress)
    {
      ClearUpdates();
      return;
    }

    var rhinoDoc = RhinoDoc.ActiveDoc;

    // Object changes are converted before unit changes are checked on the same tick.
    ScheduleConversionQueue(rhinoDoc);

    CheckDocumentUnits(rhinoDoc);
  }

  private void HandleEvent(RhinoObject rhinoObj, DomainChangeType changeType)
  {
    // The conditions short-circuit, so IgnoreBlockEditorEvents, which can change inBlockEditor,
    // only runs when every earlier check passes.
    if (
      streamingState.ImportInProgress ||
      rhinoObj.IsHidden ||
      !userCredentialsProvider.IsUserLoggedIn ||
      !streamingState.StreamEnabled ||
      !streamingState.CollectEvents ||
      rhinoObj.IsInstanceDefinitionGeometry ||
      IgnoreBlockEditorEvents() ||
      rhinoObj is Comments.CommentRhinoObject)
    {
      return;
    }

    if (changeType == DomainChangeType.Delete)
    {
      // A create followed by a delete before the next idle tick leaves only the deleted id, so no
      // conversion is sent for the object.
      if (docObjects.ContainsKey(rhinoObj.Id))
      {
        docObjects.Remove(rhinoObj.Id);
      }

      deletedIds.Add(rhinoObj.Id);
    }
    else
    {
      // A create or modify after a pending delete cancels that deletion and queues the latest
      // object instance instead.
      if (deletedIds.Contains(rhinoObj.Id))
      {
        deletedIds.Remove(rhinoObj.Id);
      }

      docObjects[rhinoObj.Id] = (CommonObject)rhinoObj;
    }
  }

  private void OnCloseDocument(object? sender, DocumentEventArgs e)
  {
    // The baseline is cleared here and set again by NewDocument or EndOpenDocument for the next
    // document.
    documentUnits = default;
    documentDistanceDisplayPrecision = 0;
    documentUnitsChanged = false;
    documentUnitSystemChanged = false;
    documentWasScaled = false;
    streamingState.PendingUnscaledUnitChange = false;
  }

  private void OnDocumentPropertiesChanged(object? sender, DocumentEventArgs e)
  {
    var doc = e.Document;
    var newUnits = doc.ModelUnitSystem;
    var newPrecision = doc.ModelDistanceDisplayPrecision;
    // For example, a baseline of Millimeters/2 and new values of Meters/2 give unitSystemChanged
    // true and precisionChanged false. The change is still recorded, and documentUnitSystemChanged
    // becomes true.
    var unitSystemChanged = documentUnits != newUnits;
    var precisionChanged = documentDistanceDisplayPrecision != newPrecision;
    if (!unitSystemChanged && !precisionChanged)
    {
      return;
    }

    logger.LogInformation(
      "Unit settings were changed from {SourceUnits}/{SourcePrecision} to {TargetUnits}/{TargetPrecision}.",
      documentUnits,
      documentDistanceDisplayPrecision,
      newUnits,
      newPrecision);
    documentUnits = newUnits;
    documentDistanceDisplayPrecision = newPrecision;
    documentUnitsChanged = true;
    documentUnitSystemChanged |= unitSystemChanged;
  }

  private void OnEndOpenDocument(object? sender, DocumentOpenEventArgs e)
  {
    if (e.Merge)
    {
      // A merged file keeps the existing document's baseline, since the target document's units
      // are unaffected.
      return; // ignore, when file is inserted into other file
    }

    documentUnits = e.Document.ModelUnitSystem;
    documentDistanceDisplayPrecision = e.Document.ModelDistanceDisplayPrecision;
  }

  private void OnInstanceTableChanged(object? sender, InstanceDefinitionTableEventArgs e)
  {
    if (
      streamingState.ImportInProgress ||
      !streamingState.CollectEvents ||
      !streamingState.StreamEnabled ||
      RhinoCommandsStateTracker.InInsertCommand)
    {
      return;
    }

    // The && binds outside the pattern, so the definition is queued when the event type is Added,
    // Modified or Undeleted and its new state is not deleted.
    if (
      e.EventType is
        InstanceDefinitionTableEventType.Added or
        InstanceDefinitionTableEventType.Modified or
        InstanceDefinitionTableEventType.Undeleted &&
      !e.NewState.IsDeleted)
    {
      assetObjects.Add(e.NewState);
    }
  }

  private void OnLayerTableEvent(object? sender, LayerTableEventArgs e)
  {
    if (
      streamingState.ImportInProgress ||
      !userCredentialsProvider.IsUserLoggedIn ||
      !streamingState.StreamEnabled ||
      !streamingState.CollectEvents ||
      IgnoreBlockEditorEvents())
    {
      return;
    }

    var rhinoDoc = e.Document;
    if (rhinoDoc is null)
    {
      logger.LogError("Rhino document is null");
      return;
    }

    switch (e.EventType)
    {
      // Only layer modifications that flip visibility are handled. Every other layer event is
      // ignored.
      case LayerTableEventType.Modified when e.OldState.IsVisible != e.NewState.IsVisible:
        logger.LogDebug("Layer visibility toggled.");
        
        // Get block definitions that contain objects on this layer.
        foreach (var def in rhinoDoc.InstanceDefinitions)
        {
          // Any block definition with at least one object on the layer is queued as an asset so it
          // can be reconverted.
          var containsLayer = def.GetObjects().Any(o => o.Attributes.LayerIndex == e.NewState.Index);
          if (containsLayer)
          {
            assetObjects.Add(def);
          }
        }
        
        // Get objects on this layer.
        var objs = rhinoDoc.Objects.FindByLayer(e.NewState);
        // Showing the layer queues each of its objects as changed, and hiding it queues their ids
        // as deleted. Neither branch removes the id from the other collection.
        foreach (var obj in objs)
        {
          // If layer is visible, add to Create list.
          if (e.NewState.IsVisible)
          {
            docObjects[obj.Id] = obj;
          }
          // Else, delete from Zalsavex.
          else
          {
            deletedIds.Add(obj.Id);
          }
        }
        break;
    }
  }

  private void MaterialTableEvent(object? sender, MaterialTableEventArgs e)
  {
    // Only Modified material events reach the texture lookup.
    if (
      streamingState.ImportInProgress ||
      e.EventType != MaterialTableEventType.Modified ||
      !userCredentialsProvider.IsUserLoggedIn ||
      !streamingState.StreamEnabled ||
      !streamingState.CollectEvents)
    {
      return;
    }

    var rhinoDoc = e.Document;
    if (rhinoDoc is null)
    {
      logger.LogError("Rhino document is null");
      return;
    }

    var materialIndex = e.Index;

    var material = rhinoDoc.Materials.FindIndex(materialIndex);
    if (material is null)
    {
      logger.LogError("No material in Rhino document with given index.");
      return;
    }

    // A material without a bitmap texture is logged and ignored, and its objects are not queued.
    var texture = material.GetBitmapTexture();
    if (texture is null)
    {
      logger.LogError("No image in picture frame.");
      return;
    }

    assetObjects.Add(texture);

    // The objects queued are those that can convert to an image static asset and whose material
    // index matches the modified material.
    var materialObjects = rhinoDoc.Objects
      .Where(o => o.CanConvertToImageStaticAsset())
      .Where(o => o.GetMaterial(true).Index == materialIndex);

    if (materialObjects.Any())
    {
      foreach (var materialObject in materialObjects)
      {
        docObjects[materialObject.Id] = materialObject;
      }
    }
  }

  private void OnModifyObjectAttributes(object? sender, RhinoModifyObjectAttributesEventArgs e)
  {
    if (
      streamingState.ImportInProgress ||
      !userCredentialsProvider.IsUserLoggedIn ||
      !streamingState.StreamEnabled ||
      !streamingState.CollectEvents ||
      inBlockEditor ||
      e.RhinoObject.IsInstanceDefinitionGeometry)
    {
      return;
    }

    if (e?.OldAttributes is null || e?.NewAttributes is null)
    {
      return;
    }

    // Only visibility toggles are handled here. Other attribute changes reach the queue through
    // OnAfterModifyObjectAttributes.
    if (e.OldAttributes.Visible != e.NewAttributes.Visible)
    {
      logger.LogDebug("Object visibility toggled.");
      if (e.NewAttributes.Visible)
      {
        docObjects[e.RhinoObject.Id] = (CommonObject)e.RhinoObject;
      }
      else
      {
        deletedIds.Add(e.RhinoObject.Id);
      }
    }
  }

  private void OnNewDocument(object? sender, DocumentEventArgs e)
  {
    documentUnits = e.Document.ModelUnitSystem;
    documentDistanceDisplayPrecision = e.Document.ModelDistanceDisplayPrecision;
  }

  private void OnUnitsChangedWithScaling(object? sender, UnitsChangedWithScalingEventArgs e)
  {
    documentWasScaled = true;
  }

  private void ScheduleConversionQueue(RhinoDoc? rhinoDoc)
  {
    if (rhinoDoc is null)
    {
      logger.LogError("Failed to schedule conversion queue because document is null.");
      ClearUpdates();
      return;
    }

    // Returns before the drop check. A pending Esc drop is cleared once the Insert command ends.
    if (assetObjects.Count == 0 && docObjects.Count == 0 && deletedIds.Count == 0)
    {
      // With nothing pending, the drop flag survives idle ticks until the Insert command ends, so
      // changes arriving later in the same insert are still dropped.
      if (!RhinoCommandsStateTracker.InInsertCommand)
      {
        dropConversions = false;
      }

      return;
    }

    // One drop, or a disabled stream or logged-out user, discards the whole pending batch.
    if (!streamingState.StreamEnabled || !userCredentialsProvider.IsUserLoggedIn || dropConversions)
    {
      dropConversions = false;
      ClearUpdates();
      return;
    }

    // This return comes before the try block, so pending changes are kept and accumulate until the
    // connection or resume settles.
    if (streamingState.IsConnectionLostDuringStreaming || streamingState.IsStreamingResumeInProgress)
    {
      return;
    }

    try
    {
      var documentSnapshot = streamingState.DocumentSnapshot;

      var conversionOptions = rhinoDoc.CreateDocumentConversionOptions(
        coreOptionsMonitor.CurrentValue,
        streamingState.GeometryAsset.Id,
        streamingState.GeometryAsset.Name.Trim());

      // Assets are passed ahead of the changed objects, together with the deleted ids and the
      // previous snapshot, to get a new snapshot and the conversions.
      var (newDocumentSnapshot, conversions) = rhinoDocConverter.ToConversionsPartial(
        rhinoDoc,
        assetObjects.Concat(docObjects.Select(x => x.Value)),
        deletedIds,
        documentSnapshot,
        streamingState.GeometryAsset.Id,
        streamingState.DocumentId!.Value,
        streamingState.GeometryAsset.Name,
        conversionOptions,
        CancellationToken.None);

      // Important: conversions that have length == 1 are not processed!
      if (conversions.Count() <= 1)
      {
        // Returning here leaves the stored snapshot unchanged, but the finally block still clears
        // the pending sets.
        return;
      }

      // The snapshot is stored before Stream is called, so the next partial conversion compares
      // against it.
      streamingState.DocumentSnapshot = newDocumentSnapshot;

      geometryPublishingService.Stream(rhinoDoc, conversions, conversionOptions);
    }
    catch (Exception ex)
    {
      // Errors are logged and not rethrown, and the pending sets are still cleared.
      logger.LogError(ex, "Failed to extract objects from document.");
    }
    finally
    {
      ClearUpdates();
    }
  }

  private void ClearUpdates()
  {
    assetObjects.Clear();
    docObjects.Clear();
    deletedIds.Clear();
  }

  private void CheckDocumentUnits(RhinoDoc? rhinoDoc)
  {
    if (!documentUnitsChanged)
    {
      // Clearing the scaled flag here stops a scaling event without a recorded property change
      // from affecting a later unit change.
      this.documentWasScaled = false;
      return;
    }

    documentUnitsChanged = false;

    // The flags are copied and reset before publishing, so each recorded change is handled only
    // once, even when publishing returns early or fails.
    var documentWasScaled = this.documentWasScaled;
    var unitSystemChanged = documentUnitSystemChanged;

    this.documentWasScaled = false;
    documentUnitSystemChanged = false;

    // A scaled change clears the pending unscaled state and, under IsZalsavex2 only, publishes
    // settings without forcing geometry. An unscaled unit system change marks it pending and
    // forces a geometry update. A precision-only change publishes only under IsZalsavex2.
    if (documentWasScaled)
    {
      logger.LogInformation(
        "Unit system was changed to {TargetUnits} units, but document was rescaled.",
        documentUnits);
      streamingState.PendingUnscaledUnitChange = false;
      if (coreOptionsMonitor.CurrentValue.IsZalsavex2)
      {
        ScheduleModelUnitSettingsPublish(rhinoDoc, forceGeometryUpdate: false);
      }
    }
    else if (unitSystemChanged)
    {
      streamingState.PendingUnscaledUnitChange = true;
      logger.LogInformation(
        "Unit system was changed to {TargetUnits} units without scaling; pending Zalsavex meter sync.",
        documentUnits);
      ScheduleModelUnitSettingsPublish(rhinoDoc, forceGeometryUpdate: true);
    }
    else if (coreOptionsMonitor.CurrentValue.IsZalsavex2)
    {
      logger.LogInformation("Distance display precision changed; pending Zalsavex 2.0 unit settings sync.");
      ScheduleModelUnitSettingsPublish(rhinoDoc, forceGeometryUpdate: false);
    }
  }

  private void ScheduleModelUnitSettingsPublish(RhinoDoc? rhinoDoc, bool forceGeometryUpdate)
  {
    // These early returns do not retry later, because CheckDocumentUnits has already consumed the
    // change flags.
    if (!streamingState.StreamEnabled || !userCredentialsProvider.IsUserLoggedIn)
    {
      return;
    }

    if (streamingState.IsConnectionLostDuringStreaming || streamingState.IsStreamingResumeInProgress)
    {
      return;
    }

    if (rhinoDoc is null)
    {
      logger.LogError("Failed to schedule unit settings publish because document is null.");
      return;
    }

    try
    {
      logger.LogInformation(
        "Scheduling document update for unit settings. ForceGeometryUpdate={ForceGeometryUpdate}.",
        forceGeometryUpdate);

      // Unlike the partial path, which passes CancellationToken.None, this full conversion uses
      // the publishing service's token.
      var cancellationToken = geometryPublishingService.CancellationToken;
      var documentSnapshot = streamingState.DocumentSnapshot;

      var conversionOptions = rhinoDoc.CreateDocumentConversionOptions(
        coreOptionsMonitor.CurrentValue,
        streamingState.GeometryAsset.Id,
        streamingState.GeometryAsset.Name.Trim());

      // This runs a full document conversion, not the pending sets, without creating a document
      // asset and forcing geometry only when requested.
      var (newDocumentSnapshot, conversions) = rhinoDocConverter.ToConversions(
        rhinoDoc,
        documentSnapshot,
        streamingState.GeometryAsset.Id,
        streamingState.DocumentId!.Value,
        createDocumentAsset: false,
        forceGeometryUpdate,
        streamingState.GeometryAsset.Name,
        conversionOptions,
        cancellationToken);
      streamingState.DocumentSnapshot = newDocumentSnapshot;
      geometryPublishingService.Stream(rhinoDoc, conversions, conversionOptions);
    }
    catch (Exception ex)
    {
      // Failures are logged as critical and not rethrown, so the idle handler keeps running.
      logger.LogCritical(ex, "{HandlerName} exception.", nameof(ScheduleModelUnitSettingsPublish));
    }
  }

  private bool IgnoreBlockEditorEvents()
  {
    // While the block edit command is active, events are ignored and the editor state is latched
    // on first detection.
    var inBlockEdit = RhinoCommandsStateTracker.InBlockEditCommand;
    switch (inBlockEdit)
    {
      case true when inBlockEditor == false:
        inBlockEditor = true;
        logger.LogDebug("Entering block editor.");
        return true;
      case true:
        return true;
    }

    if (inBlockEditor)
    {
      // After the command ends, events stay ignored while a window titled exactly "Block Edit" is
      // still open.
      if (Eto.Forms.Application.Instance.Windows.Where(w => w.Title == "Block Edit").Any())
      {
        // Block Edit window is still open.
        return true;
      }

      {
        // The latch is released only after no such window remains, and this call already returns
        // false.
        inBlockEditor = false;
        logger.LogDebug("Exited block editor.");
      }
    }

    return false;
  }
}
