namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// What is needed to place a point of a Revit view on its sheet image: the model-to-projection
/// transform, the sheet size in board units, the view direction and the view outline.
/// </summary>
public class DomainRevitViewSheetMetadata
{
    public double[]? ModelToProjectionTransform { get; set; }

    public double[]? SizeBoardUnits { get; set; }

    public double[]? ViewDirection { get; set; }

    public double[]? ViewOutline { get; set; }
}
