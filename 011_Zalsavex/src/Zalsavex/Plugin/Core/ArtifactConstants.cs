/*
 * Integer codes that tell thumbnail, rendered and bounding-box artifacts apart.
 */
namespace Zalsavex.Plugin.Core;


public static class ArtifactConstants
{
    public const int ThumbnailArtifactType = 1;
    public const int RenderedArtifactType = 2;
    public const int BoundingBoxArtifactType = 3;
}
