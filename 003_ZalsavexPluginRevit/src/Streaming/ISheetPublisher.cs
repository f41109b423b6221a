/*
 * Publishes sheets. It exposes the SheetAssets, builds a pending-conversion list asynchronously,
 * and turns conversion results into a list of change results.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Revit.Extracting.SheetSet;
using Zalsavex.Plugin.Revit.Models.Sheets;

namespace Zalsavex.Plugin.Revit.Streaming;

internal interface ISheetPublisher
{
  SheetAssets Sheets { get; }
  Task<SheetSetPendingConversionList> CreatePendingConversions(CancellationToken cancellationToken);
  List<ChangeResult> CreateChanges(IEnumerable<ChangeResult> conversionResults);
}
