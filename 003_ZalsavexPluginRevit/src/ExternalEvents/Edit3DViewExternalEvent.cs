/*
 * When the event executes, it asks the active document's publishing-view manager to get or create
 * the publishing view and activate it, and it logs any failure so the exception does not leave
 * OnExecute.
 */
using Autodesk.Revit.UI;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Revit.Managers;
using Microsoft.Extensions.Logging;
using System;

namespace Zalsavex.Plugin.Revit.ExternalEvents;

internal class Edit3DViewExternalEvent : ExternalEventWrapper
{
    private readonly DocumentStateManager documentStateManager;

    private static ILogger? logger;

    public Edit3DViewExternalEvent(DocumentStateManager documentStateManager)
    {
        // Null is rejected here at construction, so OnExecute can use the manager without checking
        // it.
        this.documentStateManager = documentStateManager.ThrowIfNull(nameof(documentStateManager));
    }

    protected override void OnExecute(UIApplication app)
    {
        try
        {
            documentStateManager.Active.PublishViewManager.GetOrCreateAndActivatePublishingView();
        }
        catch (Exception ex)
        {
            // The logger is static and is fetched only on the first failure, then shared by every
            // instance.
            logger ??= PluginFacade.GetLogger<Edit3DViewExternalEvent>();
            logger.LogError(ex, "Failed to create or open the Publishing view.");
        }
    }
}
