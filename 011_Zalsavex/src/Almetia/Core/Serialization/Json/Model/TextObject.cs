/*
 * Text placed on a Plane, with its string Content, a Width, an Order value and style components,
 * typed by the TextObject code.
 */
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry2;

namespace Almetia.Core.Serialization.Json.Model
{
    public class TextObject : BaseObject
    {
        public Plane Plane { get; set; }
        public string Content { get; set; }
        public double Width { get; set; }
        public double Order { get; set; }
        public IStyleComponent[] Styles { get; set; }
        public override uint AlmetiaObjectType => (uint)AlmetiaObjectTypes.TextObject;
    }
}
