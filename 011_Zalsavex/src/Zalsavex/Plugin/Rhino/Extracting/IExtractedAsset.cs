namespace Zalsavex.Plugin.Rhino.Extracting
{
    /// <summary>
    /// An extracted object that is published as an asset of its own (a block definition, a picture's
    /// image) rather than as an object of the document; extractors collect them by id.
    /// </summary>
    public interface IExtractedAsset : IExtractedObject, IExtractedBoundingBox
    {
    }
}
