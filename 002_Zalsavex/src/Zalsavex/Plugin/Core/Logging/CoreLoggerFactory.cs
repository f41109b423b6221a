using Microsoft.Extensions.Logging;
using OpenTelemetry.Trace;
using System;
using System.Diagnostics;


namespace Zalsavex.Plugin.Core.Logging
{
    /// <summary>
    /// Factory class for creating and managing loggers.
    /// </summary>
    public sealed class CoreLoggerFactory : ILoggerFactory
    {
        /// <summary>
        /// Lazy makes construction thread-safe, but Instance reads its Value at type
        /// initialization, so the factory exists as soon as the class is first used.
        /// </summary>
        private static readonly Lazy<CoreLoggerFactory> lazy = new Lazy<CoreLoggerFactory>(() => new CoreLoggerFactory());

        /// <summary>
        /// Gets the singleton instance of the logger factory.
        /// </summary>
        public static CoreLoggerFactory Instance { get; } = lazy.Value;

        ILoggerFactory currentLoggerFactory = null;
        Tracer tracer = null;

        private CoreLoggerFactory()
        {
        }

        /// <summary>
        /// Sets the logger factory to use.
        /// </summary>
        /// <param name="almetiaLoggerFactory">The logger factory to set.</param>
        public static void SetLoggerFactory(ILoggerFactory almetiaLoggerFactory)
        {
            // Both fields are replaced without locking, so a reader may briefly see the new
            // factory with the old tracer.
            Instance.currentLoggerFactory = almetiaLoggerFactory;
            // Passing null throws here only after the factory field has already been set to null.
            Instance.tracer = almetiaLoggerFactory.GetTracer();
        }

        /// <summary>
        /// Initializes the logger factory with the specified options.
        /// </summary>
        /// <param name="options">The action that configures the logging options.</param>
        public void Init(Action<LoggingOptions> options)
        {
        }

        /// <summary>
        /// Gets the logger for the current method.
        /// </summary>
        /// <returns>The logger for the current method.</returns>
        public ILogger GetCurrentClassLogger()
        {
            // Frame 1 is the method that called this one, so the logger is named after the
            // caller's declaring type; inlining of the caller can change which frame that is.
            var frame = new StackFrame(1);
            var type = frame.GetMethod().DeclaringType;

            return GetLogger(type);
        }

        /// <summary>
        /// Gets the logger for the specified type.
        /// </summary>
        /// <param name="type">The type to get the logger for.</param>
        /// <returns>The logger for the specified type.</returns>
        public ILogger GetLogger(Type type)
        {
            // Before SetLoggerFactory is called, loggers come from the null factory and discard
            // everything; loggers obtained then are not replaced later.
            ILoggerFactory loggerFactory = currentLoggerFactory ?? NullLoggerFactory.Instance;

            return loggerFactory.GetLogger(type);
        }

        /// <summary>
        /// Gets the tracer for distributed tracing.
        /// </summary>
        /// <returns>The tracer instance.</returns>
        public Tracer GetTracer()
        {
            // This is null until SetLoggerFactory has been called.
            return tracer;
        }
    }
}
