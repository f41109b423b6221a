/*
 * Base object whose only added data is an opaque JSON Contents document, typed by the EcsObject
 * code.
 */
using Almetia.Core.Model;
using System.Text.Json;


namespace Almetia.Core.Serialization.Json.Model
{
    public sealed class EcsObject : BaseObject
    {
        public override uint AlmetiaObjectType => (uint)AlmetiaObjectTypes.EcsObject;

        public JsonDocument Contents { get; set; }
    }
}
