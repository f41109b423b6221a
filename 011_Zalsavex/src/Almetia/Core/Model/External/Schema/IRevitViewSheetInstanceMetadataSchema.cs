namespace Almetia.Core.Model.External.Schema
{
    /// <summary>
    /// Add needed metadata to serialized override asset instance files.
    /// </summary>
    public interface IRevitViewSheetInstanceMetadataSchema :
        IExternalSchema
    {
        /// <summary>Gets or sets the index of the row.</summary>
        /// <value>The index of the row.</value>
        int RowIndex { get; set; }
    }
}
