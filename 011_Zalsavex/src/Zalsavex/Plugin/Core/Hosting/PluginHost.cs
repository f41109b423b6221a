/*
 * Runs one process-wide generic host for the plugin. CreatePluginHostBuilder prepares a
 * HostApplicationBuilder: it writes or repairs the JSON settings file, binds each options type to
 * its section, and sets up NLog file logging and optional OpenTelemetry log export. BuildAndStart
 * then builds and starts that host once. Instance returns a test override when
 * PluginHostTestHelper holds one, and otherwise a lazily created singleton. Service lookups go
 * through Host, which throws until BuildAndStart has succeeded; StopAsync clears the telemetry
 * session and then stops and disposes the host, after which a fresh builder can be started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Extracting;
using Zalsavex.Plugin.Core.Hosting.Test;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Serialization;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Telemetry;
using NLog.Conditions;
using NLog.Config;
using NLog.Extensions.Logging;
using NLog.Targets;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Resources;
using Path = System.IO.Path;

namespace Zalsavex.Plugin.Core.Hosting
{
    public class PluginHost : IPluginHost
    {
        /// <summary>
        /// Removed from option type names to give their configuration section, so CorePluginOptions
        /// reads and writes the section "Core".
        /// </summary>
        private const string OptionsSuffix = "PluginOptions";
        /// <summary>
        /// Appended to the settings path to name the copy of a settings file that failed to parse.
        /// </summary>
        private const string InvalidExtSuffix = "_invalid";
        private const string VersionSectionName = "Version";
        /// <summary>
        /// Written as the top-level Version entry whenever ValidateAndCreateSettings regenerates
        /// the settings file.
        /// </summary>
        private const string VersionValue = "0.1";
        private const string DefaultNLogLayout = "${longdate} [${threadid:padding=2}] ${level:uppercase=true:padding=-5} ${logger} - ${message:withexception=true}";
        /// <summary>
        /// Added to the fallback log file name; cached=true makes NLog render the date once, so a
        /// run keeps writing to one file.
        /// </summary>
        private const string NLogLogFileSuffix = ".${longdate:cached=true}.log";
        private const string NLogConfigName = "NLog.config";
        private const string OpenTelemetryNewRelicEndpoint = "https://otlp.nr-data.net:4318";
        private const string OpenTelemetryNewRelicHeaders = "api-key=<NEW_RELIC_LICENSE_KEY>";
        /// <summary>
        /// The default Lazy mode is thread-safe, and the constructor is private, so at most one
        /// PluginHost is ever created here.
        /// </summary>
        private static readonly Lazy<IPluginHost> lazyInstance = new(static () => new PluginHost());
        /// <summary>
        /// Still references the disposed host after StopAsync, which is why Host also checks
        /// isInitialized.
        /// </summary>
        private IHost? host;

        private bool isInitialized;

        public static IPluginHost Instance
        {
            get
            {
                // The test override is checked on every read, so clearing it switches callers back
                // to the singleton.
                var testInstance = PluginHostTestHelper.GetTestInstance();
                if (testInstance != null)
                {
                    return testInstance;
                }

                return lazyInstance.Value;
            }
        }

        public IHost Host
        {
            get
            {
                if (isInitialized && host != null)
                {
                    return host;
                }

                throw new InvalidOperationException($"{nameof(PluginHost)} has not been initialized. Call Initialize() first.");
            }
        }

        public IServiceProvider Services => Host.Services;

        private PluginHost()
        {
        }

        /// <summary>
        /// Initializes the host services required for Rhino. Assumes thread safety
        /// is already provided by the caller.
        /// </summary>
        public void BuildAndStart(HostApplicationBuilder hostBuilder)
        {
            hostBuilder.ThrowIfNull("host");
            // A second call throws until StopAsync resets the flag; a restart needs a newly
            // created builder.
            if (isInitialized)
            {
                throw new InvalidOperationException($"{nameof(PluginHost)} has already been initialized.");
            }

            host = hostBuilder.Build();
            host.Start();
            // Set only after Start returns, so if Build or Start throws, Host keeps throwing and
            // BuildAndStart may be retried.
            isInitialized = true;
        }

        public async Task StopAsync()
        {
            if (isInitialized)
            {
                // Cleared before stopping, so it stays cleared even if stopping throws, though
                // isInitialized then remains true.
                TelemetrySessionIdProvider.ClearOwnedPluginSession();
                await Host.StopAsync();
                Host.Dispose();
                isInitialized = false;
            }
        }

        public void Stop()
        {
            // Blocks the calling thread until StopAsync completes.
            AsyncHelper.RunSync(StopAsync);
        }

        public T GetService<T>()
            where T : class
        {
            // Throws when T is not registered, whereas GetServiceOrDefault returns null.
            return Services.GetRequiredService<T>();
        }

        public T? GetServiceOrDefault<T>()
            where T : class
        {
            return Services.GetService<T>();
        }

        public IHostedService? GetHostedService<T>()
            where T : IHostedService
        {
            // Filters all IHostedService registrations by runtime type and returns the first
            // match, or null when none is a T.
            return Services.GetServices<IHostedService>().OfType<T>().FirstOrDefault();
        }

        public ILogger<T> GetLogger<T>()
        {
            return GetService<ILogger<T>>();
        }

        /// <summary>
        /// Configure the host builder, including settings, options, and services.
        /// Creating the host builder does not include initializing any plugin registries such as
        /// <see cref="ShareConvertersRegistry"/> and <see cref="ConvertersRegistry"/>.
        /// </summary>
        /// <returns>The configured host builder.</returns>
        public static HostApplicationBuilder CreatePluginHostBuilder(PluginHostSettings pluginHostSettings)
        {
            // Content root is this assembly's folder, so relative configuration paths resolve
            // beside the plugin.
            var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(
                new HostApplicationBuilderSettings
                {
                    ContentRootPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    DisableDefaults = true, // Prevents logging from occurring before ConfigureLogging runs.
                    EnvironmentName = Environments.Production,
                });

            // Ensure LogFileDirectory has a base value.
            var logs = pluginHostSettings.LoggingSettings;
            // Only filled when unset; with plugin name "X" the default is
            // LocalApplicationData\Temp\Zalsavex\X.
            logs.LogFileDirectory ??= Path.Combine(GetDefaultZalsavexTemporaryRoot(), pluginHostSettings.LoggingSettings.TelemetryPluginName);

            // ConfigureOptions must come first: ConfigureTelemetry reads the Core section from the
            // JSON file it adds. ConfigureLogging may also rewrite LogFileName on the shared
            // LoggingSettings object.
            ConfigureOptions(pluginHostSettings, builder);
            ConfigureLogging(builder, pluginHostSettings.LoggingSettings);
            ConfigureTelemetry(builder, pluginHostSettings.LoggingSettings);
            builder.Services.AddSingleton(pluginHostSettings);
            builder.Services.AddSingleton(new ZalsavexPluginLocator(pluginHostSettings));

            builder.Services.AddCoreServices();
            builder.Services.AddTransportServices();
            return builder;
        }

        private static void ConfigureOptions(PluginHostSettings pluginHostSettings, HostApplicationBuilder builder)
        {
            var settingsPath = pluginHostSettings.SettingPath;
            // CorePluginOptions always comes first, ahead of plugin-specific options; the lazy
            // sequence is enumerated again by each step below.
            var optionTypes = pluginHostSettings.AdditionalOptions.Prepend(typeof(CorePluginOptions));
            // Runs before AddJsonFile, which is non-optional, so a missing file is created first;
            // failures here are swallowed and left to that call.
            TryValidateAndCreateSettings(settingsPath, optionTypes);

            // Note: do NOT register settings files for change detection
            // Settings should typically only be E.g. load/save when (re-)opening a document
            builder.Configuration.AddJsonFile(settingsPath, optional: false, reloadOnChange: false);

            // Get the generic method Configure<TOptions> on OptionsConfigurationServiceCollectionExtensions.
            var configureMethod = typeof(OptionsConfigurationServiceCollectionExtensions).GetMethod(
                nameof(OptionsConfigurationServiceCollectionExtensions.Configure),
                [typeof(IServiceCollection), typeof(IConfiguration)]);

            foreach (var optionType in optionTypes)
            {
                // Create the generic method: Configure<OptionType>(...)
                var genericConfigure = configureMethod?.MakeGenericMethod(optionType);

                // The section name is the type name minus the OptionsSuffix.
                var sectionName = GetConfigurationSectionName(optionType);
                // If the Configure overload is not found, every type is skipped and no options are
                // bound.
                if (genericConfigure == null)
                {
                    continue;
                }

                // Equivalent to services.Configure<T>(section) for a type known only at run time.
                _ = genericConfigure.Invoke(null, [builder.Services, builder.Configuration.GetSection(sectionName)]);
            }
        }

        private static void TryValidateAndCreateSettings(string settingsPath, IEnumerable<Type> optionTypes)
        {
            try
            {
                ValidateAndCreateSettings(settingsPath, optionTypes);
            }
            catch (Exception)
            {
                // Ignore errors; If we fail validating the settings file, we can continue running without it.
            }
        }

        private static void ValidateAndCreateSettings(string settingsPath, IEnumerable<Type> optionTypes)
        {
            // Either check throws, and the caller swallows it, so an empty path or type list
            // leaves no file written.
            settingsPath.ThrowIfNullOrWhiteSpace(nameof(settingsPath));
            optionTypes.ThrowIfNullOrEmpty(nameof(optionTypes));

            var settingsExist = File.Exists(settingsPath);

            // Creates settings file if it doesn't exist or if the settings file is invalid.
            if (settingsExist && IsSettingsFileValid(settingsPath))
            {
                return;
            }

            // Set version, and merge default values from option providers.
            var settings = new Dictionary<string, object>() { { VersionSectionName, VersionValue } };
            // Each option type needs a public parameterless constructor. Its section holds the
            // instance's defaults, or the node from IDefaultSettingsProvider when implemented.
            foreach (var t in optionTypes)
            {
                var sectionName = GetConfigurationSectionName(t);
                var defaults = Activator.CreateInstance(t);
                settings[sectionName] = (defaults is IDefaultSettingsProvider provider ? provider.GetSettingsNode() : defaults)!;
            }

            // Only an existing file that failed to parse is copied aside; a missing file is simply
            // created.
            if (settingsExist)
            {
                // Copy broken settings to _invalid to help with debugging.
                var invalidPath = settingsPath + InvalidExtSuffix;
                try
                {
                    FileUtilities.Copy(settingsPath, invalidPath);
                }
                catch
                {
                    // Ignore errors; We don't critically need the invalid settings file.
                }
            }

            // The regenerated file overwrites the old content, so unparseable edits survive only
            // in the _invalid copy, if that copy succeeded.
            var defaultJson = JsonSerializer.Serialize(settings, CoreJsonSerializerOptions.Indented);

            File.WriteAllText(settingsPath, defaultJson);
        }

        /// <summary>
        /// Check config file is valid.
        /// </summary>
        private static bool IsSettingsFileValid(string settingsPath)
        {
            try
            {
                // Only JSON syntax is checked. Read errors are not caught here; they reach
                // TryValidateAndCreateSettings, which ignores them and leaves the file untouched.
                var json = File.ReadAllText(settingsPath);

                // Just parse to verify if it's valid JSON
                _ = JsonDocument.Parse(json);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        private static string GetConfigurationSectionName(Type t)
        {
            // Replace removes every occurrence of the suffix, not only a trailing one; a name
            // without it is used whole.
            return t.Name.Replace(OptionsSuffix, string.Empty);
        }

        private static void ConfigureLogging(HostApplicationBuilder builder, LoggingSettings? loggingSettings)
        {
            builder.Logging.ClearProviders();

            LoggingConfiguration config;
            // An explicit ConfigFilePath wins; otherwise an NLog.config beside this assembly is
            // used if present. The file-target fallback applies only when neither exists.
            var configFilePath = loggingSettings?.ConfigFilePath
                ?? Path.Combine(Path.GetDirectoryName(typeof(PluginHost).Assembly.Location)!, NLogConfigName);

            if (!string.IsNullOrWhiteSpace(configFilePath) && File.Exists(configFilePath))
            {
                config = new XmlLoggingConfiguration(configFilePath);
            }
            else
            {
                loggingSettings ??= new LoggingSettings();
                // Mutates the shared settings object: with no name and process "host", the stored
                // name becomes "hostPlugin" plus the dated .log suffix.
                loggingSettings.LogFileName = (loggingSettings.LogFileName ?? GetDefaultPluginName()) + NLogLogFileSuffix;

                // Default fallback
                var file = new FileTarget
                {
                    FileName = Path.Combine(loggingSettings.LogFileDirectory, loggingSettings.LogFileName),
                    Layout = loggingSettings.Layout ?? DefaultNLogLayout,
                    MaxArchiveDays = 7,
                };

                config = new LoggingConfiguration();
                // A level without a mapping in ConvertLogLevel, such as None, turns file logging
                // off.
                var logLevel = loggingSettings.LogLevel ?? LogLevel.Information;

                if (loggingSettings?.EnableOpenTelemetryDebug != true)
                {
                    // Suppress noisy OTLP logs under non debug settings.
                    config.LoggingRules.Add(new LoggingRule
                    {
                        LoggerNamePattern = "System.Net.Http.HttpClient.Otlp*",
                        FinalMinLevel = NLog.LogLevel.Warn,
                    });
                }

                // The Otlp rule added above is evaluated first, and its FinalMinLevel Warn keeps
                // those loggers' lower levels out of this catch-all file rule.
                config.AddRule(ConvertLogLevel(logLevel), NLog.LogLevel.Fatal, file, "*");
            }

            builder.Logging.AddNLog(config);
        }

        private static string GetDefaultPluginName()
        {
            // Falls back to "Zalsavex" if no process name is available; invalid file name characters
            // become '_'.
            return FileUtilities.RemoveInvalidCharsInFilename(Process.GetCurrentProcess()?.ProcessName ?? "Zalsavex", '_') + "Plugin";
        }

        private static string GetDefaultZalsavexTemporaryRoot()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Temp",
                "Zalsavex");
        }

        private static string GetDefaultTelemetryServiceVersion()
        {
            return typeof(PluginHost).Assembly.GetName().Version!.ToString();
        }

        private static NLog.LogLevel ConvertLogLevel(LogLevel logLevel)
        {
            // LogLevel.None and any undefined value map to Off.
            return logLevel switch
            {
                LogLevel.Trace => NLog.LogLevel.Trace,
                LogLevel.Debug => NLog.LogLevel.Debug,
                LogLevel.Information => NLog.LogLevel.Info,
                LogLevel.Warning => NLog.LogLevel.Warn,
                LogLevel.Error => NLog.LogLevel.Error,
                LogLevel.Critical => NLog.LogLevel.Fatal,
                _ => NLog.LogLevel.Off,
            };
        }

        private static void ConfigureTelemetry(HostApplicationBuilder builder, LoggingSettings? loggingSettings)
        {
            // Bound directly from configuration because no services exist yet; a missing Core
            // section gives null and skips telemetry.
            var options = builder.Configuration.GetSection(GetConfigurationSectionName(typeof(CorePluginOptions)))
                .Get<CorePluginOptions>();

            if (options == null || !options.EnableTelemetry)
            {
                return;
            }

            var pluginName = string.IsNullOrWhiteSpace(loggingSettings?.TelemetryPluginName)
                ? GetDefaultPluginName()
                : loggingSettings!.TelemetryPluginName;
            // Lower-cased invariantly so the service name does not depend on the culture; "MyApp"
            // gives "almetia-plugins-myapp".
            var serviceName = "almetia-plugins-" + pluginName.ToLower(CultureInfo.InvariantCulture);
            // A blank TelemetryServiceVersion falls back to the assembly version.
            var serviceVersion = string.IsNullOrWhiteSpace(loggingSettings?.TelemetryServiceVersion)
                ? GetDefaultTelemetryServiceVersion()
                : loggingSettings!.TelemetryServiceVersion;

            _ = builder.Services.AddOpenTelemetry()
                .ConfigureResource(b => TelemetryIdentifiers.AddZalsavexTelemetryIdentifiers(
                    b,
                    serviceName,
                    serviceVersion,
                    TelemetrySessionRole.PluginOwner))
                .WithLogging(b =>
                {
                    // Added before the exporter, so records pass through this processor before
                    // export.
                    _ = b.AddProcessor(new SensitiveDataLogRecordProcessor());
                    _ = b.AddOtlpExporter(options =>
                    {
                        options.Protocol = OtlpExportProtocol.HttpProtobuf;
                        // With HttpProtobuf, an explicitly set Endpoint is used as the full URL,
                        // so the logs path is appended here.
                        options.Endpoint = new Uri(OpenTelemetryNewRelicEndpoint + "/v1/logs");
                        options.Headers = OpenTelemetryNewRelicHeaders;
                    });

                    if (loggingSettings?.EnableOpenTelemetryDebug ?? false)
                    {
                        _ = b.AddConsoleExporter(options =>
                        {
                            options.Targets = ConsoleExporterOutputTargets.Debug;
                        });
                    }
                });

            var telemetryLogLevel = loggingSettings?.TelemetryLogLevel ?? LogLevel.Information;

            // Filters only the OpenTelemetry provider, so the file keeps its own NLog level; null
            // means Information and above.
            _ = builder.Logging.AddFilter<OpenTelemetryLoggerProvider>(level => level >= telemetryLogLevel);
            // Keeps records about the export HTTP requests from being exported themselves.
            _ = builder.Logging.AddFilter<OpenTelemetryLoggerProvider>("System.Net.Http.HttpClient.Otlp*", LogLevel.None);
        }
    }
}
