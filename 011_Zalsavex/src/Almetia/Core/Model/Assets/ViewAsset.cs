/*
 * A view asset with a Scale. The copy shares the same Scale object and takes Name and ObjectId
 * from a ViewAsset template, or else derives them.
 */
using Almetia.Core.Model.Geometry;

namespace Almetia.Core.Model.Assets
{
    public class ViewAsset : AAssetContainerViewObject
    {
        public Scale Scale { get; set; }

        public override IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null)
        {
            var t = template as ViewAsset;
            var copy = (ViewAsset)MemberwiseClone();
            copy.Name = t?.Name ?? Name + " Copy";
            copy.ObjectId = t?.ObjectId ?? mapper.MapId(ObjectId);
            return copy;
        }
    }
}
