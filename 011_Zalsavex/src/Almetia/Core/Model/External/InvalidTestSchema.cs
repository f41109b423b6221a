/*
 * Implements IInvalidTestSchema with a single auto-property.
 */
namespace Almetia.Core.Model.External
{
    public class InvalidTestSchema : IInvalidTestSchema
    {
        public int UnusedProperty { get; set; }
    }
}
