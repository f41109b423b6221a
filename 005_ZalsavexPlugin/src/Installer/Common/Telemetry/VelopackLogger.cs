using Microsoft.Extensions.Logging;
using System;
using Velopack.Logging;

namespace Zalsavex.Plugin.Installer.Common.Telemetry
{
    /// <summary>
    /// Hands Velopack's log lines to an installer logger; Velopack takes an IVelopackLogger. Both
    /// level enums run Trace..Critical with the same values.
    /// </summary>
    public sealed class VelopackLogger : IVelopackLogger
    {
        private readonly ILogger logger;

        public VelopackLogger(ILogger logger)
        {
            this.logger = logger;
        }

        public void Log(VelopackLogLevel logLevel, string? message, Exception? exception)
        {
            logger.Log((LogLevel)logLevel, exception, "{VelopackMessage}", message);
        }
    }
}
