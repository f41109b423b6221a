using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using System;

namespace Zalsavex.Plugin.Revit.Streaming;

/// <summary>
/// The model that sheets publish into.
/// An existing target is updated; a new target is created on publish.
/// </summary>
internal sealed class SheetPublishTarget
{
    /// <summary>
    /// Reads through OwningModel, so it always matches the wrapped model.
    /// </summary>
    public Guid AssetId => Model.ObjectId;

    public string AssetName => Model.Name ?? string.Empty;

    public DomainDocumentAssetReference OwningModel { get; }

    public DomainThreeDModelDynamicAsset Model => OwningModel.Target;

    /// <summary>
    /// True when the target model does not exist yet and is created
    /// together with the published sheets.
    /// </summary>
    public bool IsNewModel { get; }

    private SheetPublishTarget(DomainDocumentAssetReference owningModel, bool isNewModel)
    {
        OwningModel = owningModel;
        IsNewModel = isNewModel;
    }

    public static SheetPublishTarget ExistingModel(DomainThreeDModelDynamicAsset model)
    {
        return ForModel(model, isNewModel: false);
    }

    public static SheetPublishTarget NewModel(DomainThreeDModelDynamicAsset model)
    {
        return ForModel(model, isNewModel: true);
    }

    private static SheetPublishTarget ForModel(DomainThreeDModelDynamicAsset model, bool isNewModel)
    {
        model.ThrowIfNull(nameof(model));
        // An empty object id is rejected, because sheets use it as their parent id and as a seed
        // for stable ids.
        model.ObjectId.ThrowIfEmpty(nameof(model));
        // Changes the model that was passed in, so the caller's instance is marked as a model too.
        model.IsModel = true;

        return new SheetPublishTarget(new DomainDocumentAssetReference
        {
            Target = model
        }, isNewModel);
    }
}
