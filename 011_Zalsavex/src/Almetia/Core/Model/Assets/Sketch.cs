/*
 * A plain container, not an asset. Copy takes Name and ObjectId from a Sketch template, or else
 * suffixes the name with " Copy" and maps the id.
 */
namespace Almetia.Core.Model.Assets
{
    public class Sketch : AContainer
    {
        public override IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null)
        {
            var t = template as Sketch;
            var copy = (Sketch)MemberwiseClone();
            copy.Name = t?.Name ?? Name + " Copy";
            copy.ObjectId = t?.ObjectId ?? mapper.MapId(ObjectId);
            return copy;
        }
    }
}
