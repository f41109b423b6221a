/*
 * Times a named code segment from construction until Dispose, then logs the elapsed time at
 * Information level, so instances are meant to wrap a segment in a using block.
 */
using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Core.Diagnostics
{
    public sealed class TimeMeasurement : IDisposable
    {
        private readonly ILogger logger;
        private readonly string segmentName;
        private readonly Stopwatch stopwatch;

        public TimeMeasurement(string segmentName, ILogger logger, Stopwatch stopwatch = null)
        {
            segmentName.ThrowIfNullOrEmpty(nameof(segmentName));
            logger.ThrowIfNull(nameof(logger));

            this.segmentName = segmentName;
            this.logger = logger;

            // A stopwatch passed in by the caller is started as it is; if none is given, a new one
            // is created.
            this.stopwatch = stopwatch ?? new Stopwatch();
            this.stopwatch.Start();
        }

        public void Dispose()
        {
            this.stopwatch.Stop();
            this.logger.LogInformation(
                "TIMELOG {StepName} time: {Time:mm\\:ss\\:fff}",
                this.segmentName,
                this.stopwatch.Elapsed);
            // The reset leaves a passed-in stopwatch stopped at zero so it can be reused, and a
            // second Dispose would log zero.
            this.stopwatch.Reset();
        }
    }
}
