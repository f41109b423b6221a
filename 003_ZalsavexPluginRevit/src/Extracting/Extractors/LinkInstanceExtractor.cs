using System.Collections.Generic;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Diagnostics;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Helpers;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting.Extractors;

/// <summary>
/// Adds a Revit link instance and, where its document can be reached, the link type with that
/// document's content.
/// </summary>
public class LinkInstanceExtractor : ExtractorBase<RevitLinkInstance, ExtractorArguments>
{
    private readonly PerfTracer? perfTracer;
    private readonly ILogger logger;

    public LinkInstanceExtractor(ILogger<LinkInstanceExtractor> logger, PerfTracer? perfTracer = null) : base(logger)
    {
        this.perfTracer = perfTracer;
        this.logger = logger;
    }

    public override void Extract(RevitLinkInstance revitLinkInstance, IExtractedNodesWriter extracted, ExtractorContext context,
        ExtractorArguments args)
    {
        using var _ = perfTracer?.Scope(nameof(LinkInstanceExtractor), new Dictionary<string, object> { ["ElementId"] = revitLinkInstance.Id.ToLong() });
        // Legacy Zalsavex 1.x hosts: extract each loaded link instance directly, without the
        // nested link handling below.
        if (!context.IsZalsavex2)
        {
            ExtractHostLinkInstance(revitLinkInstance, extracted, context, args);
            return;
        }

        // Everything below runs for Zalsavex 2 hosts only.
        var linkTypeId = revitLinkInstance.GetTypeId();
        if (!(revitLinkInstance.Document.GetElement(linkTypeId) is RevitLinkType linkType))
        {
            logger.LogError("Failed to get revit link type.");
            return;
        }

        // A nested link's own instances only live in its parent's document, so they are
        // extracted together with the parent instance (see ContainingPlacement matching).
        if (linkType.IsNestedLink)
        {
            return;
        }

        if (extracted.IsInstanceSeen(revitLinkInstance.Id))
        {
            return;
        }

        // Instances in the main document show their own link document; instances inside a link
        // document need a host instance to reach theirs.
        var isMainLink = revitLinkInstance.Document.Equals(context.MainDocument);
        var matchedHostInstance = isMainLink ? revitLinkInstance :
            FindHostInstanceOfSameDocument(revitLinkInstance, args?.ContainingPlacement, context);
        var linkDocument = matchedHostInstance?.GetLinkDocument();

        // Without a host instance showing a link document, or for a link of the main
        // document that is not loaded, the instance is added without its content.
        if (matchedHostInstance == null || linkDocument == null ||
            isMainLink && linkType.GetLinkedFileStatus() != LinkedFileStatus.Loaded)
        {
            extracted.AddInstance(new RevitLinkInstanceNode(revitLinkInstance, linkType));
            return;
        }

        // The link type gets the matched host instance, not this instance, since that is the one
        // whose document is loaded.
        context.Coordinator.ExtractElement(linkType, new LinkTypeExtractorArguments(linkDocument, matchedHostInstance, args?.ParentElement),
            extracted, context);
        extracted.AddInstance(new RevitLinkInstanceNode(revitLinkInstance, linkType));
    }

    /// <summary>
    /// The 1.x path: unloaded links are skipped with no instance node at all, unlike the Zalsavex 2
    /// path.
    /// </summary>
    private void ExtractHostLinkInstance(RevitLinkInstance revitLinkInstance, IExtractedNodesWriter extracted, ExtractorContext context,
        ExtractorArguments args)
    {
        if (extracted.IsInstanceSeen(revitLinkInstance.Id))
        {
            return;
        }

        if (!(revitLinkInstance.Document.GetElement(revitLinkInstance.GetTypeId()) is RevitLinkType linkType))
        {
            logger.LogError("Failed to get revit link type.");
            return;
        }

        if (linkType.GetLinkedFileStatus() != LinkedFileStatus.Loaded)
        {
            return;
        }

        var linkDocument = revitLinkInstance.GetLinkDocument();
        context.Coordinator.ExtractElement(linkType, new LinkTypeExtractorArguments(linkDocument, revitLinkInstance, args?.ParentElement), extracted, context);
        extracted.AddInstance(new RevitLinkInstanceNode(revitLinkInstance, linkType));
    }

    // Nested link instances are never extracted inline (nested link types are skipped above),
    // so a nested instance takes its content from a host link instance that shows the same
    // document.
    private RevitLinkInstance? FindHostInstanceOfSameDocument(RevitLinkInstance nestedInstance,
        RevitLinkInstance? containingPlacement, ExtractorContext context)
    {
        // A host instance matched to the containing placement is preferred, and is used only if it
        // shows a document.
        if (containingPlacement != null)
        {
            var copiedHostInstance = NestedLinkHostCopies.Find(containingPlacement, nestedInstance);
            if (copiedHostInstance?.GetLinkDocument() != null)
            {
                return copiedHostInstance;
            }
        }

        // Otherwise any host instance showing the same document is used; when none does, the
        // caller adds the instance without content.
        var matchingHostInstance = RevitLinkedDocumentKey.Create(nestedInstance) is { } key
            ? context.FindHostLinkInstance(key)
            : null;
        if (matchingHostInstance == null)
        {
            logger.LogDebug("No loaded host link instance shows the document of nested link instance {InstanceId}. " +
                "The instance is extracted without content.", nestedInstance.Id.ToLong());
        }

        return matchingHostInstance;
    }
}
