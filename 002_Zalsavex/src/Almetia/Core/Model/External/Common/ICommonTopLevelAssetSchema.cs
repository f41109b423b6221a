/*
 * A document id and fingerprint, both read-only strings, exposed by a top-level asset schema.
 */
using Almetia.Core.Model.External;

namespace Almetia.Core.Model.External.Common
{
    public interface ICommonTopLevelAssetSchema : IExternalSchema
    {
        string DocumentId { get; }
        string Fingerprint { get; }
    }
}
