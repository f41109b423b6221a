/*
 * Builds an element conversion from a CAD link type node and keeps the node for later steps.
 */
using DomainMimeType = Zalsavex.Plugin.Core.Models.Domain.DomainMimeType;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.Revit.Conversions;

namespace Zalsavex.Plugin.Revit.Conversions.Pending;

public class RevitCADLinkTypeConversion : RevitElementConversion
{
    public RevitCADLinkTypeNode CADLinkNode { get; }

    /// <summary>
    /// The node's element id, object id and version Guid become the base identity, so the node
    /// alone decides which element and version this conversion targets.
    /// </summary>
    public RevitCADLinkTypeConversion(
        RevitCADLinkTypeNode cadLinkNode,
        DomainChangeType changeType,
        Revit3DConversionOptions conversionOptions,
        Guid parentZalsavexId
    ) : base(
        elementId: cadLinkNode.ElementId,
        changeType: changeType,
        conversionOptions: conversionOptions,
        zalsavexId: cadLinkNode.ZalsavexObjectId.Value,
        parentZalsavexId: parentZalsavexId,
        version: cadLinkNode.VersionGuid
    ) =>
        CADLinkNode = cadLinkNode.ThrowIfNull();
}
