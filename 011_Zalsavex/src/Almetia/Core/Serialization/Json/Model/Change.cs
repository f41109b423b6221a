/*
 * Pairs one changed object with a byte code for the kind of change.
 */
using Almetia.Core.Model;


namespace Almetia.Core.Serialization.Json.Model
{
    public sealed class Change
    {
        public IAlmetiaObject AlmetiaObject { get; set; }
        public byte ChangeType { get; set; }
    }
}
