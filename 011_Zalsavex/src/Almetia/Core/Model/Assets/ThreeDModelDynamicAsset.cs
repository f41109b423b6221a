/*
 * A sealed asset container. With name "Level 1" and no template, Copy yields "Level 1 Copy" with a
 * mapped ObjectId; a null name gives " Copy".
 */
namespace Almetia.Core.Model.Assets
{
    public sealed class ThreeDModelDynamicAsset : AAssetContainer
    {
        public override IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null)
        {
            var t = template as ThreeDModelDynamicAsset;
            var copy = (ThreeDModelDynamicAsset)MemberwiseClone();
            copy.Name = t?.Name ?? Name + " Copy";
            copy.ObjectId = t?.ObjectId ?? mapper.MapId(ObjectId);
            return copy;
        }
    }
}
