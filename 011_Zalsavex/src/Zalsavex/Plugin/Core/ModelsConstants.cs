namespace Zalsavex.Plugin.Core;

/// <summary>
/// Names that tag the sub-assets of a published model in their source properties.
/// </summary>
public static class ModelsConstants
{
    public static class SubAssetsConstants
    {
        public const string DocumentSubAssetName = "Document";

        public const string Image = "Image";
    }
}
