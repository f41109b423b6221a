/*
 * A concrete asset container. Copy accepts any StaticAsset as a template, so a Sheet works too.
 * Without one, it appends " Copy" and maps the id.
 */
namespace Almetia.Core.Model.Assets
{
    public class StaticAsset : AAssetContainer
    {
        public override IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null)
        {
            var t = template as StaticAsset;
            var copy = (StaticAsset)MemberwiseClone();
            copy.Name = t?.Name ?? Name + " Copy";
            copy.ObjectId = t?.ObjectId ?? mapper.MapId(ObjectId);
            return copy;
        }
    }
}
