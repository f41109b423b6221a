using Almetia.Core.Model;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Streaming.Results;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Core.Conversions
{
  /// <summary>
  /// Helper class used for holding the change results of a conversion run and the chunks built upon them
  /// </summary>
  public class ChangeResultCollection
  {
    private readonly List<ChangeResult> changeResults;
    private List<ChangeChunk> chunks;
    private readonly object lockObject = new object();

    public int DesignAppObjectsCount { get; private set; }

    /// <summary>
    /// Enumerates the change results containing converted almetia objects
    /// </summary>
    public IReadOnlyList<ChangeResult> Items => changeResults;

    /// <summary>
    /// Returns the conversion results that carry representations
    /// </summary>
    public IEnumerable<IAlmetiaRepresentable> Representations => Items.Select(x => x.ConversionResult).OfType<IAlmetiaRepresentable>();

    /// <summary>
    /// Chunks are built up upon the change results. The references are based on the changeResults objects.
    /// Chunks are always set by the clients
    /// </summary>
    public IReadOnlyList<ChangeChunk> Chunks
    {
      get => chunks ?? throw new System.InvalidOperationException("Chunks must be set by a publisher first.");
      // The setter copies the list, so later changes to the caller's sequence do not reach the
      // chunks.
      set => chunks = value.ToList();
    }

    /// <summary>
    /// Batches of object versions to publish
    /// </summary>
    public IEnumerable<ChangesBatchResult> ChangeChunks => Chunks.Select(c => c.ChangesBatch);

    /// <summary>
    /// Returns whether this commit has no changes vs the previously uploaded commit, based on packaged ALMETIA objects only.
    /// Used to omit uploading a commit identical to the previous one.
    /// </summary>
    public bool IsNoChanges
      => !Items.Any(i
        => !i.ConversionResult.IsAssetClearConversion
          && i.ConversionResult.AlmetiaObjects.Any());


    /// <summary>
    /// When no changes are given, the collection starts empty, and Chunks reads as an empty list
    /// rather than throwing.
    /// </summary>
    public ChangeResultCollection(IEnumerable<ChangeResult> changes = default)
    {
      changeResults = new List<ChangeResult>();
      chunks = new List<ChangeChunk>();
      if (changes != null)
      {
        AddRange(changes);
      }
    }

    public void AddRange(IEnumerable<ChangeResult> changes)
    {
      // Each batch is added under the lock, so parallel callers never interleave their items.
      // Items and the counters are read without the lock.
      lock (lockObject)
      {
        foreach (var item in changes)
        {
          AddInner(item);
        }
      }
    }

    private void AddInner(ChangeResult change)
    {
      // A result with no objects is dropped when it is still pending, because a later round may
      // fill it. Any other result with no objects aborts the add with ConversionException, and
      // items already added from the same batch stay in the collection.
      if (change.ConversionResult.AlmetiaObjects.Count == 0)
      {
        //Pending result will contain (maybe!) all objects when there is no more rounds to run
        if (change.ConversionResult is IPendingConversionResult)
        {
          return;
        }
        throw new ConversionException("No objects to publish.");
      }
      changeResults.Add(change);
      // DesignAppObjectsCount counts only the results that were kept, so skipped pending results
      // are never counted.
      if (change.ConversionResult.IsDesignAppObject)
      {
        DesignAppObjectsCount++;
      }
    }
  }
}
