/*
 * Small queries over a batch of change results: whether any result carries objects worth
 * publishing, how many are design-app objects, and which conversion results implement
 * IAlmetiaRepresentable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Streaming.Results;

namespace Zalsavex.Plugin.Core.Publishing;

internal static class ChangeResults
{
    public static bool HasPublishableChanges(IEnumerable<Streaming.Results.ChangeResult> changeResults)
    {
        // Asset-clear conversions never count, even when they carry objects, and an empty input
        // gives false.
        return changeResults.Any(i => !i.ConversionResult.IsAssetClearConversion && i.ConversionResult.Objects.Count != 0);
    }

    public static int CountDesignAppObjects(IEnumerable<Streaming.Results.ChangeResult> changeResults)
    {
        return changeResults.Count(c => c.ConversionResult.IsDesignAppObject);
    }

    public static IEnumerable<IAlmetiaRepresentable> GetRepresentables(IEnumerable<Streaming.Results.ChangeResult> changeResults)
    {
        return changeResults.Select(x => x.ConversionResult).OfType<IAlmetiaRepresentable>();
    }
}
