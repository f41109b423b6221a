/*
 * Resolves the apps directory from the provider and runs one scan while the object is being
 * constructed, then exposes the found models through InstallablePlugins. A null provider leaves an
 * empty list, and a missing directory ends the process with exit code 1.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Installer.Common.Install.Models;
using Zalsavex.Plugin.Installer.Common.AppsManager;
using OpenTelemetry.Trace;
using System.Collections.Generic;
using System.IO;

namespace Zalsavex.Plugin.Installer.Common.Install.Utilities
{
    public class SetupState
    {
        public List<SupportedAppModel> InstallablePlugins { get; private set; }

        private readonly Tracer telemetryTracer;

        public SetupState(IAppsDirectoryProvider appsDirectoryProvider, Tracer tracer,
                          ILoggerFactory loggerFactory, ILogger logger)
        {
            telemetryTracer = tracer;

            using var span = telemetryTracer?.StartActiveSpan("SetupStateInitialization", SpanKind.Internal);

            if (appsDirectoryProvider == null) {
                span?.SetStatus(Status.Error.WithDescription("Apps directories provider is not set."));
                logger.LogError("Apps directories provider is not set.");
                // An empty list lets callers enumerate InstallablePlugins without a null check.
                this.InstallablePlugins = new List<SupportedAppModel>();
                return;
            }

            var appsPath = appsDirectoryProvider.GetCurrentVersion();

            if (!Directory.Exists(appsPath)) {
                logger.LogError("Can't access installer's 'apps' directory tree.");
                // Exit ends the process, so the scan below is never reached when the directory is
                // missing.
                System.Environment.Exit(1);
            }

            // With a proper path to the apps directory we want to find a list of the supported apps.
            var appsCollector = new AppAndPluginScanner(appsPath, telemetryTracer, loggerFactory, loggerFactory.CreateLogger<AppAndPluginScanner>());
            logger.LogDebug("SetupState() calling SearchForInstallablePlugins.");
            // The scan runs synchronously, so constructing SetupState costs a directory walk plus
            // each handler's installation checks.
            this.InstallablePlugins = appsCollector.SearchForInstallablePlugins();
        }
    }
}
