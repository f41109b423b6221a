/*
 * Times a code segment in a using block. The stopwatch starts on construction unless start is
 * false; Dispose stops it, logs the elapsed time at Information level under a TIMELOG prefix as
 * minutes:seconds:milliseconds, then resets it.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;

namespace Zalsavex.Plugin.Core.Diagnostics
{
    public sealed class TimeMeasurement : IDisposable
    {
        private readonly ILogger logger;
        private readonly string segmentName;
        private readonly Stopwatch stopwatch;

        public TimeMeasurement(string segmentName, ILogger logger, Stopwatch? stopwatch = default, bool start = true)
        {
            segmentName.ThrowIfNullOrEmpty(nameof(segmentName));
            logger.ThrowIfNull(nameof(logger));

            this.segmentName = segmentName;
            this.logger = logger;
            // A supplied stopwatch is used directly, so Dispose also resets the caller's instance.
            this.stopwatch = stopwatch ?? new Stopwatch();
            if (start)
            {
                this.stopwatch.Start();
            }
        }

        public void Dispose()
        {
            stopwatch.Stop();
            logger.LogInformation("TIMELOG {StepName} time: {Time:mm\\:ss\\:fff}", segmentName, stopwatch.Elapsed);
            stopwatch.Reset();
        }
    }
}
