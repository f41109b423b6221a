using Microsoft.Extensions.Logging;
using OpenTelemetry.Trace;
using System;

namespace Zalsavex.Plugin.Core.Logging
{
    /// <summary>
    /// Creates application logger.
    /// </summary>
    public interface ILoggerFactory
    {
        /// <summary>
        /// Initializes the factory with the given logging options.
        /// </summary>
        void Init(Action<LoggingOptions> options);

        /// <summary>
        /// Gets a logger component.
        /// </summary>
        /// <returns>The logger component</returns>
        ILogger GetCurrentClassLogger();

        /// <summary>
        /// Gets a logger component for a specific type.
        /// </summary>
        /// <returns>The logger component</returns>
        ILogger GetLogger(Type type);

        /// <summary>
        /// Gets a tracer component.
        /// </summary>
        /// <returns>The tracer</returns>
        Tracer GetTracer();
    }
}
