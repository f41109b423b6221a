/*
 * An asset container. Copy takes Name and ObjectId from a SheetSet template when one is given;
 * otherwise it appends " Copy" and maps the id.
 */
namespace Almetia.Core.Model.Assets
{
    public class SheetSet : AAssetContainer
    {
        public override IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null)
        {
            var t = template as SheetSet;
            var copy = (SheetSet)MemberwiseClone();
            copy.Name = t?.Name ?? Name + " Copy";
            copy.ObjectId = t?.ObjectId ?? mapper.MapId(ObjectId);
            return copy;
        }
    }
}
