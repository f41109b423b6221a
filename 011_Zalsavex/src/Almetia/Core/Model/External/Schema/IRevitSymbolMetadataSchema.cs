namespace Almetia.Core.Model.External.Schema
{
    /// <summary>
    /// Add needed metadata to serialized files.
    /// </summary>
    public interface IRevitSymbolMetadataSchema :
        IExternalSchema
    {
        /// <summary>Gets or sets the symbol identifier.</summary>
        /// <value>The symbol identifier.</value>
        long GeometrySymbolId { get; set; }
    }
}
