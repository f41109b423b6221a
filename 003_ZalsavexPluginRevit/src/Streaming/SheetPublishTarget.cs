/*
 * Wraps a 3D model asset as the destination of a sheet publish. It holds the model inside a
 * document asset reference together with a flag telling whether the model is new. The two factory
 * methods differ only in that flag, and the id, name and model properties all read through the
 * reference's target.
 */
using System;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Revit.Streaming;

internal sealed class SheetPublishTarget
{
    public Guid AssetId
        => Model.ObjectId;

    public string AssetName
        => Model.Name ?? string.Empty;

    public DomainDocumentAssetReference OwningModel { get; }

    public bool IsNewModel { get; }

    public DomainThreeDModelDynamicAsset Model
        => OwningModel.Target;

    private SheetPublishTarget(DomainDocumentAssetReference owningModel, bool isNewModel)
    {
        OwningModel = owningModel;
        IsNewModel = isNewModel;
    }

    public static SheetPublishTarget ExistingModel(DomainThreeDModelDynamicAsset model)
        => ForModel(model, isNewModel: false);

    public static SheetPublishTarget NewModel(DomainThreeDModelDynamicAsset model)
        => ForModel(model, isNewModel: true);

    /// <summary>
    /// Rejects a null model or one with an empty ObjectId. It then sets IsModel on the caller's own
    /// instance before wrapping it, so the passed model object is itself changed.
    /// </summary>
    private static SheetPublishTarget ForModel(DomainThreeDModelDynamicAsset model, bool isNewModel)
    {
        model.ThrowIfNull(nameof(model));
        model.ObjectId.ThrowIfEmpty(nameof(model));

        model.IsModel = true;
        return new SheetPublishTarget(
            new DomainDocumentAssetReference
            {
                Target = model
            },
            isNewModel);
    }
}
