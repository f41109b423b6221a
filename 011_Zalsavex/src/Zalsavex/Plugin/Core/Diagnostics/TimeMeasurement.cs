/*
 * Times a code block and logs the elapsed time under a segment name on Dispose, which suits a
 * using block. A caller-supplied stopwatch can be passed in, but Dispose stops and resets it, so
 * its elapsed time is lost afterwards. Passing start false leaves starting to the caller.
 */
#nullable enable
using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Core.Diagnostics;

public sealed class TimeMeasurement : IDisposable
{
    private readonly ILogger logger;
    private readonly string segmentName;
    private readonly Stopwatch stopwatch;

    public TimeMeasurement(string segmentName,
        ILogger logger,
        Stopwatch? stopwatch = null,
        bool start = true)
    {
        ValidationExtensions.ThrowIfNullOrEmpty(segmentName, nameof(segmentName));
        ValidationExtensions.ThrowIfNull(logger, nameof(logger));

        this.segmentName = segmentName;
        this.logger = logger;
        this.stopwatch = stopwatch ?? new Stopwatch();

        if (start) { this.stopwatch.Start(); }
    }

    public void Dispose()
    {
        // Stop on a finished block
        stopwatch.Stop();
        logger.LogInformation("TIMELOG {StepName} time: {Time:mm\\:ss\\:fff}", segmentName, stopwatch.Elapsed);
        stopwatch.Reset();
    }
}
