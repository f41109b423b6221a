/*
 * Describes a queued conversion that pairs one Revit element with its domain geometry objects, the
 * geometry container node those objects belong in, and the 3D conversion options to apply. The
 * base identity is the element id's string form under a fixed type name, and the object is marked
 * as not a design-app object.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using DomainMimeType = Zalsavex.Plugin.Core.Models.Domain.DomainMimeType;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Conversions.Pending;

public class GeometryContainerPendingConversion : PendingConversionBase
{
    /// <summary>
    /// Passed as the internal type name, so every conversion of this kind shares one type name and
    /// is told apart only by the element id.
    /// </summary>
    private const string InternalTypeExternalIdPrefix = "GeometryContainer";

    public Element Element { get; }

    public DomainObjects GeometryObjects { get; }

    public IGeometryContainerNode GeometryContainer { get; }

    public Revit3DConversionOptions ConversionOptions { get; }

    public override bool IsDesignAppObject => false;

    public GeometryContainerPendingConversion(
        Element element,
        DomainObjects? geometryObjects,
        IGeometryContainerNode geometryContainer,
        List<int> orderNumber,
        DomainChangeType changeType,
        Revit3DConversionOptions conversionOptions)
        : base(element.Id.ToString(),
              InternalTypeExternalIdPrefix,
              changeType)
    {
        Element = element.ThrowIfNull();
        // A null geometry set becomes an empty DomainObjects, so GeometryObjects is never null.
        GeometryObjects = geometryObjects ?? new();
        GeometryContainer = geometryContainer.ThrowIfNull();
        // OrderNumber lives on the base; a null list is replaced with an empty one.
        OrderNumber = orderNumber ?? new List<int>();
        ConversionOptions = conversionOptions.ThrowIfNull();
    }
}
