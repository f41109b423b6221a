using Almetia.Core.Model;
using Grasshopper;
using Grasshopper.Kernel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Logging;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Rhino;
using Zalsavex.Plugin.Rhino.Conversions;
using Zalsavex.Plugin.VisualProgramming;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using ILoggerFactory = Zalsavex.Plugin.Core.Logging.ILoggerFactory;

namespace Zalsavex.Plugin.Grasshopper
{
    /// <summary>
    /// Defines the <see cref="Plugin" />.
    /// </summary>
    public class Plugin : GH_AssemblyPriority
    {
        /// <summary>
        /// Gets the instance.
        /// </summary>
        internal static Plugin Instance { get; private set; } = null;

        /// <summary>
        /// Gets the Assembly resolver.
        /// </summary>
        internal static readonly AssemblyResolver assemblyResolver = new ();

        /// <summary>
        /// The <see cref="ILoggerFactory"/> instance.
        /// </summary>
        private static readonly Lazy<ILoggerFactory> loggerFactoryLazy = new (CreateLoggerFactory);

        /// <summary>
        /// The <see cref="ILogger"/> instance.
        /// </summary>
        private static readonly Lazy<ILogger> loggerLazy = new (() => LoggerFactory.GetLogger(typeof(Plugin)));

        /// <summary>
        /// Gets the <see cref="ILogger"/> instance.
        /// </summary>
        private static ILogger logger => loggerLazy.Value;

        /// <summary>
        /// Gets the logger factory.
        /// </summary>
        internal static ILoggerFactory LoggerFactory => loggerFactoryLazy.Value;

        /// <summary>
        /// Gets the <see cref="ITransport"/>.
        /// </summary>
        internal ITransport Transport { get; private set; }

        /// <summary>
        /// Gets the <see cref="IS3Transport"/>.
        /// </summary>
        internal IS3Transport S3Transport { get; private set; }

        /// <summary>
        /// Gets the UserSettingsSyncManager.
        /// </summary>
        internal IUserSettingsSyncManager UserSettingsSyncManager { get; private set; }

        /// <summary>
        /// The <see cref="DesignAppConverter"/>.
        /// </summary>
        internal DesignAppConverter Converter;

        /// <summary>
        /// Gets the <see cref="IAuthFlow"/>.
        /// </summary>
        internal IAuthFlow AuthFlow { get; private set; }

        /// <summary>
        /// Gets the <see cref="IStreamProgressReporter"/>.
        /// </summary>
        internal IStreamProgressReporter StreamProgressReporter { get; private set; }

        /// <summary>
        /// Gets the <see cref="IUserCredentialsProvider"/>.
        /// </summary>
        internal IUserCredentialsProvider UserCredentialsProvider { get; private set; }

        /// <summary>
        /// Gets the CorePluginOptions <see cref="IOptionsMonitor{CorePluginOptions}"/>.
        /// </summary>
        internal IOptionsMonitor<CorePluginOptions> CoreOptionsMonitor { get; private set; }

        /// <summary>
        /// Gets the <see cref="CorePluginOptions"/>.
        /// </summary>
        internal CorePluginOptions CoreOptions => CoreOptionsMonitor.CurrentValue;

        /// <summary>
        /// Gets the priority load for the grasshopper plugin.
        /// </summary>
        /// <returns>A <see cref="GH_LoadingInstruction" />.</returns>
        public override GH_LoadingInstruction PriorityLoad()
        {
            // The logger is created lazily on first use here, which also sets up the shared core
            // logger factory.
            logger.LogInformation("Start initializing plugin: {PluginName}.", GrasshopperPluginInfo.PluginName);

            Instances.ComponentServer.AddCategoryIcon("Zalsavex", Resources.Icons.zalsavexIcon16.ConvertToBitmap());
            Instances.ComponentServer.AddCategorySymbolName("Zalsavex", 'M');

            // The host must be built and initialised before any GetService call below.
            var host = PluginHost.CreatePluginHostBuilder(new PluginHostSettings
            {
                SettingPath = GrasshopperPluginInfo.PluginSettingsPath,
                LoggingSettings = new LoggingSettings { LogFileDirectory = GrasshopperPluginInfo.PluginTempPath, LogFileName = GrasshopperPluginInfo.PluginLogFileName, TelemetryPluginName = GrasshopperPluginInfo.PluginName },
            });

            host.Services.AddConverters();
            PluginHost.Instance.BuildAndStart(host);
            CoreOptionsMonitor = PluginHost.Instance.GetService<IOptionsMonitor<CorePluginOptions>>();
            UserCredentialsProvider = PluginHost.Instance.GetService<IUserCredentialsProvider>();
            AuthFlow = PluginHost.Instance.GetService<IAuthFlow>();
            // Converters are gathered from the host's services once at load; a failure is logged and rethrown,
            // stopping the load.
            Converter = new DesignAppConverter(GetConverters(), PluginHost.Instance.GetLogger<DesignAppConverter>());
            // Transport depends on the options, credentials and auth flow resolved above, so it
            // must come after them.
            Transport = PluginHost.Instance.GetService<ITransport>();
            S3Transport = PluginHost.Instance.GetService<IS3Transport>();
            // The sync manager needs the transport created just before it.
            UserSettingsSyncManager = PluginHost.Instance.GetService<IUserSettingsSyncManager>();
            StreamProgressReporter = new StreamProgressReporter(LoggerFactory.GetLogger(typeof(StreamProgressReporter)));
            // Sync starts only after every dependency is in place.
            UserSettingsSyncManager.Start();

            // Sign-in runs in the background so loading does not wait on it; its task is not
            // awaited, so its failures do not stop loading.
            _ = Task.Run(() => AuthFlow.SafeLogin(false));

            // Instance is set last, so code reading Plugin.Instance sees it only once every
            // service above is assigned.
            Instance = this;

            logger.LogInformation("{PluginName} plugin is loaded", GrasshopperPluginInfo.PluginName);

            return GH_LoadingInstruction.Proceed;
        }

        /// <summary>
        /// Creates the logger factory.
        /// </summary>
        /// <returns>The <see cref="NLogLoggerFactory"/> instance.</returns>
        private static NLogLoggerFactory CreateLoggerFactory()
        {
            var loggerFactory = new NLogLoggerFactory();
            loggerFactory.Init(options =>
            {
                options.ConfigFilePath = Path.Combine(GrasshopperPluginInfo.PluginPath, "NLog.config");
                options.LogFileFolder = GrasshopperPluginInfo.PluginTempPath;
                options.LogFileName = GrasshopperPluginInfo.PluginLogFileName;
                options.EnableTelemetry = true;
                options.TelemetryPluginName = GrasshopperPluginInfo.PluginName;
                options.LogLevel = LogLevel.Information;
            });
            // Registering with the core lets shared code log through the same NLog setup and
            // files.
            CoreLoggerFactory.SetLoggerFactory(loggerFactory);

            return loggerFactory;
        }

        /// <summary>
        /// Gets all converters.
        /// </summary>
        /// <returns>Collection of <see cref="IObjectConverter"/>.</returns>
        /// <exception cref="Exception">Bubble up.</exception>
        private IEnumerable<IObjectConverter> GetConverters()
        {
            try
            {
                // The converters registered with the host's services.
                return PluginHost.Instance.Services.GetServices<IObjectConverter>();
            }
            catch (Exception ex)
            {
                logger.LogCritical(ex, "Failed to get the converters.");
                throw;
            }
        }
    }
}
