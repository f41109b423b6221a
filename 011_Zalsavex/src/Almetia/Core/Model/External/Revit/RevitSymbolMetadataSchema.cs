using Almetia.Core.Model.External.Schema;

namespace Almetia.Core.Model.External.Revit
{
    /// <summary>
    /// Add needed metadata to serialized files.
    /// </summary>
    public class RevitSymbolMetadataSchema : IRevitSymbolMetadataSchema
    {
        /// <summary>
        /// Element Id of the external GraphicsStyle
        /// </summary>
        public long GeometrySymbolId { get; set; }
    }
}
