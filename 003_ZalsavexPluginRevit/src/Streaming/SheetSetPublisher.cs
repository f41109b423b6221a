/*
 * Publishes a Revit sheet set as a layout of image assets in two phases. CreatePendingConversions
 * collects sheets and builds pending conversions through the main-thread dispatcher, optionally
 * adding deletions of the current scene, and then sets the working sheet list. CreateChanges turns
 * finished conversion results into change results: image results update or add sheet entries,
 * delete results remove entries, and every remaining sheet yields an asset-instance change.
 * CreatePendingConversions must complete first, because the Sheets property throws until it has
 * set workingSheets.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extracting.SheetSet;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models.Sheets;
using Zalsavex.Plugin.UI.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Zalsavex.Plugin.Revit.Streaming
{
  sealed class SheetSetPublisher : ISheetPublisher
  {
    readonly Document document;
    readonly SheetSetManager sheetSetManager;
    readonly SheetAssets priorSheets;
    readonly StreamTaskCreationInfo info;
    readonly UnitSettings units;
    readonly SheetResolution sheetResolution;
    readonly AssetClearOptions clearOptions;
    readonly Guid sheetSetAssetId;
    readonly IMainThreadDispatcher mainThreadDispatcher;
    readonly ILoggerFactory loggerFactory;
    readonly IStreamProgressReporter streamProgressReporter;
    readonly ILogger logger;
    readonly Guid assetId;
    readonly double toAlmetiaScale;
    /// <summary>
    /// Stays null until CreatePendingConversions succeeds; CreateChanges reads and updates it
    /// through Sheets.
    /// </summary>
    SheetAssets? workingSheets;

    public SheetSetPublisher( Document document,
      SheetSetManager sheetSetManager,
      SheetAssets priorSheets,
      StreamTaskCreationInfo info,
      UnitSettings units,
      SheetResolution sheetResolution,
      AssetClearOptions clearOptions,
      Guid sheetSetAssetId,
      IMainThreadDispatcher mainThreadDispatcher,
      ILoggerFactory loggerFactory,
      IStreamProgressReporter streamProgressReporter )
    {
      this.document = document.ThrowIfNull( nameof( document ) );
      this.sheetSetManager = sheetSetManager.ThrowIfNull( nameof( sheetSetManager ) );
      this.priorSheets = priorSheets.ThrowIfNull( nameof( priorSheets ) );
      this.info = info.ThrowIfNull( nameof( info ) );
      this.units = units.ThrowIfNull( nameof( units ) );
      this.sheetResolution = sheetResolution;
      this.clearOptions = clearOptions.ThrowIfNull( nameof( clearOptions ) );
      this.sheetSetAssetId = sheetSetAssetId;
      this.mainThreadDispatcher = mainThreadDispatcher.ThrowIfNull( nameof( mainThreadDispatcher ) );
      this.loggerFactory = loggerFactory.ThrowIfNull( nameof( loggerFactory ) );
      this.streamProgressReporter = streamProgressReporter.ThrowIfNull( nameof( streamProgressReporter ) );
      logger = loggerFactory.CreateLogger<SheetSetPublisher>();
      assetId = info.DocumentAssetId;
      toAlmetiaScale = units.ToAlmetiaScale;
    }

    /// <summary>
    /// Guards against calling CreateChanges before CreatePendingConversions.
    /// </summary>
    public SheetAssets Sheets => workingSheets
      ?? throw new InvalidOperationException( "Sheet publish has no sheet list." );

    /// <summary>
    /// Runs its work synchronously, so the returned task is already complete.
    /// </summary>
    public Task<SheetSetPendingConversionList> CreatePendingConversions( CancellationToken cancellationToken )
    {
      cancellationToken.ThrowIfCancellationRequested();

      var collectingService = new SheetSetCollectingService();
      // Collection reads the Revit document, so it runs through the main-thread dispatcher.
      var collectedModel = mainThreadDispatcher.Invoke( () =>
        collectingService.Collect(
          document,
          sheetSetManager,
          priorSheets,
          info.DocumentAssetId,
          loggerFactory.CreateLogger<SheetSetCollectingService>(),
          streamProgressReporter ) )
        ?? throw new InvalidOperationException( "Sheet-set collection did not return a model." );
      var creatorOptions = new SheetSetPendingConversionCreatorOptions(
        document,
        info.DocumentId,
        info.DocumentAssetId,
        info.DocumentAssetName,
        units,
        sheetResolution,
        info.ShouldCreateAsset,
        clearOptions.ClearAsset,
        clearOptions.FlatSceneState?.ToList() );
      // Conversion creation also runs on the main thread, because the options carry the document.
      var pendingConversions = mainThreadDispatcher.Invoke( () =>
        SheetSetPendingConversionsCreator.Create( collectedModel, creatorOptions ) )
        ?? throw new InvalidOperationException( "Sheet-set pending conversion creation did not return a list." );

      // Clear deletions are appended after the regular pending conversions.
      if( clearOptions.ClearAsset ) {
        AddClearConversions( pendingConversions );
      }

      // Assigned only after both steps succeed; if either throws, Sheets stays unavailable.
      workingSheets = new SheetAssets( priorSheets );
      return Task.FromResult( pendingConversions );
    }

    public List<ChangeResult> CreateChanges( IEnumerable<ChangeResult> conversionResults )
    {
      conversionResults.ThrowIfNull( nameof( conversionResults ) );
      var sheets = Sheets;
      logger.LogDebug( "Processing the sheets of views." );
      var result = new List<ChangeResult>();
      var postedAssets = new List<SheetAsset>();
      int order = 0;
      // Only results that succeed consume an order number. For example, if the second of three
      // images fails, the others get orders 0 and 1.
      foreach( var conversionResult in conversionResults.Where( cr => cr.ConversionResult is ImageConversionResult ) ) {
        // Only the first object of each image result is checked; other types are logged and
        // skipped.
        if( conversionResult.ConversionResult.Objects.First() is not DomainStaticAsset postedAsset ) {
          logger.LogError( "Expected StaticAsset but got different type for image conversion result." );
          continue;
        }
        // The image result's element is treated as the Revit view that was rendered.
        var view = (Autodesk.Revit.DB.View) ( (ImageConversionResult) conversionResult.ConversionResult ).Element;
        // The posted width and height are used only when both exist. Otherwise the view outline is
        // scaled: a U span of 2 with toAlmetiaScale 100 gives a width of 200.
        Size size = postedAsset.Width != null && postedAsset.Height != null
          ? new Size( postedAsset.Width.Value, postedAsset.Height.Value )
          : new Size( ( view.Outline.Max.U - view.Outline.Min.U ) * toAlmetiaScale, ( view.Outline.Max.V - view.Outline.Min.V ) * toAlmetiaScale );
        try {
          var sheet = sheets.UpdateContent( postedAsset, size, view );
          // Incremented only after UpdateContent returns, so a throwing sheet leaves no gap in the
          // order.
          sheet.TargetOrder = order++;
          postedAssets.Add( sheet );
        }
        catch( Exception ex ) {
          logger.LogError(
            ex,
            "Failed to create/update sheets sheet for the view {ViewId} {ViewTitle}",
            view.Id,
            view.Title );
        }
      }

      // Passes the updated sheets to ReplaceOrdered in the order they were posted.
      sheets.ReplaceOrdered( postedAssets );

      // Asset-clear deletions are excluded here, so they never remove sheet entries.
      foreach( var conversionResult in conversionResults.Where( cr => cr.ConversionResult.ChangeType == DomainChangeType.Delete && !cr.ConversionResult.IsAssetClearConversion ) ) {
        var cro = conversionResult.ConversionResult.Objects.FirstOrDefault();
        // Objects without an id have no sheet to match and are ignored.
        if( cro is null || cro.ObjectId == Guid.Empty ) {
          continue;
        }
        if( !sheets.TryGet( cro.ObjectId, out var sheet ) ) {
          logger.LogWarning( "Could not find sheets sheet for deleted asset {AssetId}.", cro.ObjectId );
          continue;
        }
        try {
          sheets.Delete( sheet );
          // The delete targets the sheet's asset instance, parented to the document asset, not the
          // deleted image asset itself.
          DomainDeletedChangeObject cro2 = new()
          { 
            ObjectId = sheet.AssetInstanceId,
            ParentObjectId = assetId
          };
          // Uses the shared single-zero conversion order, like the instance changes.
          var cr2 = new ChangeResult( new ConversionResult( zeroConversionOrder, new DomainObjects{ cro2 }, false, DomainChangeType.Delete, null, false ) );
          result.Add( cr2 );
        }
        catch( Exception ex ) {
          logger.LogError(
            ex,
            "Failed to delete sheets sheet for asset {AssetId}.",
            cro.ObjectId );
        }
      }

      // Instance changes follow the deletions and cover every sheet left in the list.
      result.AddRange( CreateAssetInstances( sheets ) );

      return result;
    }

    /// <summary>
    /// Queues deletions of the flat scene state so the asset is emptied before republishing.
    /// </summary>
    void AddClearConversions( SheetSetPendingConversionList pendingConversions )
    {
      if( clearOptions.FlatSceneState is null ) {
        return;
      }

      // Skips the sheet-set asset's own id, and skips comments unless ClearComments is set.
      foreach( var obj in clearOptions.FlatSceneState.Where( o => o.ObjectId != sheetSetAssetId && ( clearOptions.ClearComments || o is not DomainComment ) ) ) {
        pendingConversions.DeleteObjectByZalsavexId( obj.ObjectId, sheetSetAssetId, "", "", true );
      }
    }

    /// <summary>
    /// Emits one change per sheet: Create for unpublished sheets and Modify for published ones,
    /// each placed at its TargetOrder.
    /// </summary>
    List<ChangeResult> CreateAssetInstances( SheetAssets sheets )
    {
      logger.LogDebug( "Calculating asset instances positions in the layout." );
      var ret = new List<ChangeResult>();
      try {
        foreach( var sheet in sheets ) {
          // A new sheet gets a fresh instance id and is marked published before its Create change
          // is built.
          if( !sheet.IsPublished ) {
            sheet.AssetInstanceId = Guid.NewGuid();
            sheet.IsPublished = true;
            ret.Add( GetInstanceChange( sheet, DomainChangeType.Create, sheet.TargetOrder ) );
            // PublishedOrder is recorded only after the change for that sheet has been built.
            sheet.PublishedOrder = sheet.TargetOrder;
          }
          else {
            ret.Add( GetInstanceChange( sheet, DomainChangeType.Modify, sheet.TargetOrder ) );
            sheet.PublishedOrder = sheet.TargetOrder;
          }
        }
      }
      catch( Exception ex ) {
        logger.LogError( ex, "Failed to create asset instances for sheets." );
        // Rethrows after logging; sheets handled before the failure keep their new published
        // state.
        throw;
      }

      return ret;
    }

    /// <summary>
    /// Builds a single asset-instance object that points at the sheet's image asset and carries no
    /// transformation matrix.
    /// </summary>
    ChangeResult GetInstanceChange( SheetAsset sheet, DomainChangeType changeType, int order )
    {
      var ai = new DomainAssetInstance {
        ObjectId = sheet.AssetInstanceId,
        ParentObjectId = assetId,
        ReferenceAssetId = sheet.ImageAssetId,
        Name = "instance" + sheet.ImageAssetId.ToString(),
        Order = order,
        TransformationMatrix = null,
        SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain( $"{sheet.ViewId.ToExternalId( assetId, "i" )}", "Revit" ),
      };
      var cr = new ConversionResult( zeroConversionOrder, new DomainObjects { ai }, false, changeType );
      return new ChangeResult( cr );
    }

    /// <summary>
    /// One static list is shared by every generated ConversionResult as its conversion order.
    /// </summary>
    private static readonly List<int> zeroConversionOrder = new() { 0 };
  }
}
