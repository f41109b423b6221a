/*
 * A static asset. Copy takes Name and ObjectId from a Sheet template; otherwise it appends " Copy"
 * to the name and maps the id.
 */
namespace Almetia.Core.Model.Assets
{
    public class Sheet : StaticAsset
    {
        public override IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null)
        {
            var t = template as Sheet;
            var copy = (Sheet)MemberwiseClone();
            copy.Name = t?.Name ?? Name + " Copy";
            copy.ObjectId = t?.ObjectId ?? mapper.MapId(ObjectId);
            return copy;
        }
    }
}
