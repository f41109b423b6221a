/*
 * Keeps the services that geometry stream tasks are built from: the pending-conversion creator,
 * the design-app converter, the general and S3 transports, backend notifications, the core and
 * Revit option monitors, and logging. All of them arrive through the constructor and are held in
 * read-only fields, so the factory's collaborators are fixed for its whole lifetime.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Options;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Streaming;

internal partial class GeometryStreamTaskFactory
{
    private readonly PendingConversionsCreator conversionsCreator;
    private readonly DesignAppConverter designAppConverter;
    private readonly ITransport transport;
    private readonly IS3Transport s3Transport;
    private readonly IBackendNotificationService notifications;
    /// <summary>
    /// The option monitors are stored rather than their values, so CurrentValue reflects
    /// configuration changes made after construction.
    /// </summary>
    private readonly IOptionsMonitor<CorePluginOptions> optionsMonitor;
    private readonly IOptionsMonitor<RevitPluginOptions> revitOptionsMonitor;
    private readonly ILoggerFactory loggerFactory;
    private readonly ILogger<GeometryStreamTaskFactory> logger;

    public GeometryStreamTaskFactory(
        PendingConversionsCreator conversionsCreator,
        DesignAppConverter designAppConverter,
        ITransport transport,
        IS3Transport s3Transport,
        IBackendNotificationService notifications,
        IOptionsMonitor<CorePluginOptions> optionsMonitor,
        IOptionsMonitor<RevitPluginOptions> revitOptionsMonitor,
        ILoggerFactory loggerFactory,
        ILogger<GeometryStreamTaskFactory> logger)
    {
        // The arguments are assigned as given, without null checks.
        this.conversionsCreator = conversionsCreator;
        this.designAppConverter = designAppConverter;
        this.transport = transport;
        this.s3Transport = s3Transport;
        this.notifications = notifications;
        this.optionsMonitor = optionsMonitor;
        this.revitOptionsMonitor = revitOptionsMonitor;
        this.loggerFactory = loggerFactory;
        this.logger = logger;
    }
}
