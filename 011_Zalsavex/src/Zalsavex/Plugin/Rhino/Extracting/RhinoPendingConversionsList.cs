/*
 * Base list of pending Rhino conversions. Object queues a geometry conversion, and both
 * DeleteObjectByZalsavexId overloads forward to the inherited deletion with the Rhino id as a
 * string. Add stamps ConversionOptions on each conversion before passing it to the base list.
 */
using System.Drawing;

namespace Zalsavex.Plugin.Rhino.Extracting;

internal class RhinoPendingConversionsList : PendingConversionsList
{
    public RhinoConversionOptions? ConversionOptions { get; set; }

    public void Object(
        Guid rhinoId,
        Guid zalsavexId,
        uint hash,
        string externalId,
        GeometryBase? geometryBase,
        Guid parentObjectId,
        Color baseColor,
        double opacity,
        DomainChangeType changeType,
        string? name = null
    )
    {
        // The type name comes from the runtime geometry type, such as "Mesh" for a mesh, and is
        // empty when no geometry is given.
        var geometryObject = new RhinoObjectConversion(
            geometryBase,
            parentObjectId,
            rhinoId,
            zalsavexId,
            hash,
            geometryBase?.GetType().Name ?? string.Empty,
            baseColor,
            opacity,
            changeType,
            name
        )
        {
            SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(
                externalId,
                SourcePropertiesProvider.RhinoSite
            ),
        };

        Add(geometryObject);
    }

    /// <summary>
    /// This overload passes a null parent model; the next one forwards the given model.
    /// </summary>
    public void DeleteObjectByZalsavexId(
        Guid zalsavexId,
        Guid parentObjectId,
        Guid rhinoId,
        string rhinoTypeName
    ) =>
        DeleteObjectByZalsavexId(
            zalsavexId,
            parentObjectId,
            rhinoId.ToString(),
            rhinoTypeName,
            parentModel: null
        );

    public void DeleteObjectByZalsavexId(
        Guid zalsavexId,
        Guid parentObjectId,
        Guid rhinoId,
        string rhinoTypeName,
        DomainDocumentAssetReference parentModel
    ) =>
        DeleteObjectByZalsavexId(
            zalsavexId,
            parentObjectId,
            rhinoId.ToString(),
            rhinoTypeName,
            parentModel: parentModel
        );

    protected void Add(RhinoConversionBase pendingConversion)
    {
        // Options are attached by reference at Add time. Null options leave the conversion's own
        // value unchanged, and setting the property later does not reach conversions already
        // queued.
        if (ConversionOptions is not null)
        {
            pendingConversion.ConversionOptions = ConversionOptions;
        }

        base.Add(pendingConversion);
    }
}
