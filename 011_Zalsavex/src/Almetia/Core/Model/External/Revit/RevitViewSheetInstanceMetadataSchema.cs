using Almetia.Core.Model.External.Schema;

namespace Almetia.Core.Model.External.Revit
{
    /// <summary>
    /// Add needed metadata to serialized override asset instance files.
    /// </summary>
    public class RevitViewSheetInstanceMetadataSchema : IRevitViewSheetInstanceMetadataSchema
    {
        /// <summary>Gets or sets the index of the row.</summary>
        /// <value>The index of the row.</value>
        public int RowIndex { get; set; }
    }
}
