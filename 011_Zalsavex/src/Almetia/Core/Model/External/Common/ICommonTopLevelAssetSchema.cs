using Almetia.Core.Model.External.Schema;

namespace Almetia.Core.Model.External.Common
{
    /// <summary>
    /// Document id and fingerprint for a top-level asset. The implementation starts both as empty
    /// strings.
    /// </summary>
    public interface ICommonTopLevelAssetSchema :
        IExternalSchema
    {
        /// <summary>Gets the document identifier.</summary>
        /// <value>The document identifier.</value>
        string DocumentId { get; set; }

        /// <summary>Gets the fingerprint.</summary>
        /// <value>The fingerprint.</value>
        string Fingerprint { get; set; }
    }
}
