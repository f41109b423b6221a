namespace Zalsavex.Plugin.Core.Models.Geometry;

/// <summary>
/// The data of a bounding-box artifact (ArtifactConstants.BoundingBoxArtifactType): the box
/// corners and its centre, in the published unit.
/// </summary>
public class BoundingBoxArtifactData
{
    public BoundingBoxArtifactComponent? BoundingBoxMin { get; set; }

    public BoundingBoxArtifactComponent? BoundingBoxMax { get; set; }

    public BoundingBoxArtifactComponent? BoundingBoxOffset { get; set; }
}

public class BoundingBoxArtifactComponent
{
    public float X { get; set; }

    public float Y { get; set; }

    public float Z { get; set; }
}
