/*
 * Extends the Rhino pending list with builders for document, block definition, picture, block
 * instance and picture instance conversions. Each builder sets Rhino-site source properties and
 * queues its record through the inherited Add, which copies ConversionOptions onto it.
 */
namespace Zalsavex.Plugin.Rhino.Extracting;

internal class RhinoDocPendingConversionsList : RhinoPendingConversionsList
{
    /// <summary>
    /// Queues the top-level document asset. It stores the document id and a JSON fingerprint as
    /// external properties, tags the asset with the Revit links category and takes its thumbnail
    /// from the active view.
    /// </summary>
    public void Document(
        global::Rhino.RhinoDoc rhinoDoc,
        string assetName,
        Guid documentAssetId,
        Guid documentId,
        DomainChangeType changeType,
        BoundingBox boundingBox,
        ILogger logger
    )
    {
        // The document asset is top level, with parent Guid.Empty and hash zero; the final flag is
        // true only for Create. Unit settings are filled only when ConversionOptions is set with
        // IsZalsavex2 true, otherwise null.
        var documentAsset = new RhinoAssetConversion(
            assetName,
            documentAssetId,
            Guid.Empty,
            0,
            nameof(RhinoDoc),
            changeType,
            changeType == DomainChangeType.Create
        )
        {
            Thumbnail = rhinoDoc.Views.ActiveView.GetAlmetiaThumbnailBitmap(logger),
            BoundingBox = boundingBox,
            SourceProperties = SourcePropertiesProvider.FromTopLevelAssetToDomain(
                documentAssetId,
                SourcePropertiesProvider.RhinoSite,
                ModelsConstants.SubAssetsConstants.DocumentSubAssetName
            ),
            ExternalProperties = new DomainExternalProperties
            {
                CommonTopLevelAsset =
                    new DomainCommonTopLevelAsset
                    {
                        DocumentId = documentId.ToString(),
                        Fingerprint = FingerprintHelper.GetFingerprint().ToJson()
                    },
                RevitCategoryValue =
                    new DomainRevitCategoryValueData { Value = DomainRevitCategory.RvtLinks }
            },
            ModelUnitSettings =
                (ConversionOptions?.IsZalsavex2 ?? false)
                    ? RhinoModelUnitSettingsMapper.FromDocument(rhinoDoc) : null,
        };

        // ModelUnitSettings above already read ConversionOptions; Add then also attaches the
        // options object itself.
        Add(documentAsset);
    }

    /// <summary>
    /// Queues a block definition asset whose parent is documentAssetId, placing it under the
    /// document asset.
    /// </summary>
    public void Block(
        Guid rhinoId,
        uint hash,
        Guid assetId,
        string externalId,
        string assetName,
        DomainChangeType changeType,
        BoundingBox boundingBox,
        Guid documentAssetId
    )
    {
        // rhinoId fills two constructor positions, and the source properties use the literal
        // sub-asset name "SubAsset".
        var blockAsset = new RhinoBlockConversion(
            rhinoId,
            assetName,
            assetId,
            rhinoId,
            hash,
            nameof(InstanceDefinition),
            changeType,
            documentAssetId
        )
        {
            BoundingBox = boundingBox,
            SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(
                externalId,
                SourcePropertiesProvider.RhinoSite,
                "SubAsset"
            )
        };

        Add(blockAsset);
    }

    /// <summary>
    /// Queues a picture asset whose source properties use the Image sub-asset name; unlike Block,
    /// no parent asset id is given.
    /// </summary>
    public void Picture(
        Guid rhinoId,
        uint hash,
        Guid assetId,
        string externalId,
        string imagePath,
        DomainChangeType changeType,
        BoundingBox boundingBox
    )
    {
        // The display name is the file name part of imagePath, so "textures/site.png" becomes
        // "site.png".
        var pictureAsset = new RhinoPictureFrameConversion(
            imagePath,
            Path.GetFileName(imagePath),
            assetId,
            rhinoId,
            hash,
            "RhinoPictureFrame",
            changeType
        )
        {
            BoundingBox = boundingBox,
            SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(
                externalId,
                SourcePropertiesProvider.RhinoSite,
                ModelsConstants.SubAssetsConstants.Image
            )
        };

        Add(pictureAsset);
    }

    /// <summary>
    /// Takes a transform and the id of the asset it references, unlike PictureInstance, which
    /// carries geometry and no transform; callers may omit definitionBoundingBox.
    /// </summary>
    public void BlockInstance(
        Guid rhinoId,
        Guid zalsavexId,
        uint hash,
        string externalId,
        string name,
        Guid referenceAssetId,
        Transform transform,
        Guid parentObjectId,
        DomainChangeType changeType,
        bool isDesignAppObject,
        BoundingBox definitionBoundingBox = default
    )
    {
        // The transform is cast to Transform? before ToCore converts it.
        var blockInstance = new RhinoAssetInstanceConversion(
            name,
            parentObjectId,
            referenceAssetId,
            ((Transform?)transform).ToCore(),
            rhinoId,
            zalsavexId,
            hash,
            "InstanceObject",
            changeType,
            isDesignAppObject
        )
        {
            // No sub-asset name is given here, unlike in Block and Picture.
            SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(
                externalId,
                SourcePropertiesProvider.RhinoSite
            ),
            DefinitionBoundingBox = definitionBoundingBox.IsValid
                ? definitionBoundingBox
                : BoundingBox.Empty,
        };
        Add(blockInstance);
    }

    /// <summary>
    /// Queues a picture frame instance that carries its own geometry and image path, linked through
    /// imageStaticAssetId and parented by parentObjectId.
    /// </summary>
    public void PictureInstance(
        Guid rhinoId,
        Guid zalsavexId,
        uint hash,
        string externalId,
        string name,
        Guid imageStaticAssetId,
        string imagePath,
        GeometryBase geometryBase,
        Guid parentObjectId,
        DomainChangeType changeType,
        bool isDesignAppObject
    )
    {
        // Unlike Picture, the source properties here carry no sub-asset type, and
        // the transform is passed as null.
        var pictureFrameInstance = new RhinoPictureFrameInstanceConversion(
            imagePath,
            geometryBase,
            name,
            parentObjectId,
            imageStaticAssetId,
            transform: null,
            rhinoId,
            zalsavexId,
            hash,
            "PictureInstance",
            changeType,
            isDesignAppObject
        )
        {
            SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(
                externalId,
                SourcePropertiesProvider.RhinoSite
            ),
        };

        Add(pictureFrameInstance);
    }
}
