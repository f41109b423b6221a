/*
 * Holds one image asset placed on a board and the Revit view behind it: the asset id, size,
 * publish and ordering flags, and the view's orientation at capture time. Building from a View
 * also records that orientation, which SetViewOrientationData can refresh later.
 */
using System.Windows;

namespace Zalsavex.Plugin.Revit.Models.Sheets;

/// <summary>
/// The item on the Revit item which represents an image.
/// </summary>
public class SheetAsset : ICloneable
{
    private readonly ILogger logger;

    public SheetAsset(Guid imageAssetId, Size size, View view) : this(imageAssetId, size, view.Id)
    {
        SetViewOrientationData(view);
    }

    public SheetAsset(Guid imageAssetId, Size size, ElementId viewId)
    {
        viewId.ThrowIfNull();

        ImageAssetId = imageAssetId;
        Size = size;
        ViewId = viewId;
        logger = PluginFacade.GetLogger<SheetAsset>();
    }

    public Guid ImageAssetId { get; private set; }
    public ElementId ViewId { get; private set; }
    public bool IsPublished { get; set; }
    public bool ShouldUpdatePosition { get; set; }
    public double? PublishedOrder { get; set; }
    public int TargetOrder { get; set; }
    public Guid AssetInstanceId { get; set; }
    public Size Size { get; set; }
    public Transform? ModelToProjectionTransform { get; set; }
    public XYZ? ViewDirection { get; set; }
    public BoundingBoxUV? ViewOutline { get; set; }

    public object Clone()
    {
        // The clone goes through the id-based constructor, so it gets its own logger. The
        // transform, direction and outline objects are shared with the source rather than
        // duplicated.
        return new SheetAsset(ImageAssetId, Size, ViewId)
        {
            IsPublished = this.IsPublished,
            ShouldUpdatePosition = this.ShouldUpdatePosition,
            PublishedOrder = this.PublishedOrder,
            TargetOrder = this.TargetOrder,
            AssetInstanceId = this.AssetInstanceId,
            ModelToProjectionTransform = this.ModelToProjectionTransform,
            ViewDirection = this.ViewDirection,
            ViewOutline = this.ViewOutline
        };
    }

    public void SetViewOrientationData(View view)
    {
        view.ThrowIfNull();

        try
        {
            ModelToProjectionTransform = view.GetModelToViewTransform();
        }
        catch (Exception ex)
        {
            // A failed transform read only logs and keeps any earlier transform, while the
            // direction and outline below are still updated.
            logger.LogWarning(ex, "Failed to get model to projection transform for the view {ViewId} {ViewTitle}.", view.Id, view.Title);
        }

        ViewDirection = view.ViewDirection;
        ViewOutline = view.Outline;
    }
}
