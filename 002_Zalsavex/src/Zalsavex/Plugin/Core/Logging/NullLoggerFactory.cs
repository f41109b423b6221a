using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OpenTelemetry.Trace;
using System;

namespace Zalsavex.Plugin.Core.Logging
{
    /// <summary>
    /// The logger factory used before one is set: its loggers discard everything and it has no
    /// tracer.
    /// </summary>
    public sealed class NullLoggerFactory : ILoggerFactory
    {
        public static NullLoggerFactory Instance { get; } = new NullLoggerFactory();

        private NullLoggerFactory()
        {
        }

        public void Init(Action<LoggingOptions> options)
        {
        }

        public ILogger GetCurrentClassLogger()
        {
            return NullLogger.Instance;
        }

        public ILogger GetLogger(Type type)
        {
            return NullLogger.Instance;
        }

        public Tracer GetTracer()
        {
            return null;
        }
    }
}
