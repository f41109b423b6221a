/*
 * Fixed integer codes that tag an artifact as thumbnail, rendered output or bounding box.
 */
namespace Zalsavex.Plugin.Core
{
    public static class ArtifactConstants
    {
        public const int ThumbnailArtifactType = 1;
        public const int RenderedArtifactType = 2;
        public const int BoundingBoxArtifactType = 3;
    }
}
