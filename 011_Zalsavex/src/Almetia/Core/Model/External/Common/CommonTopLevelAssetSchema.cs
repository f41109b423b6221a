namespace Almetia.Core.Model.External.Common
{
    /// <summary>
    /// Both strings default to empty, not null, so they are still written when nulls are skipped
    /// during serialization.
    /// </summary>
    public class CommonTopLevelAssetSchema : ICommonTopLevelAssetSchema
    {
        /// <summary>Gets or sets the document identifier.</summary>
        /// <value>The document identifier.</value>
        public string DocumentId { get; set; } = string.Empty;

        /// <summary>Gets or sets the fingerprint.</summary>
        /// <value>The fingerprint.</value>
        public string Fingerprint { get; set; } = string.Empty;
    }
}
