/*
 * An external schema interface carrying one integer property.
 */
using Almetia.Core.Model.External.Schema;

namespace Almetia.Core.Model.External
{
    public interface IInvalidTestSchema :
        IExternalSchema
    {
        int UnusedProperty { get; set; }
    }
}
