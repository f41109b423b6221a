/*
 * Adds one read-only int, UnusedProperty, to IExternalSchema.
 */
using Almetia.Core.Model.External;

namespace Almetia.Core.Model.External
{
    public interface IInvalidTestSchema : IExternalSchema
    {
        int UnusedProperty { get; }
    }
}
