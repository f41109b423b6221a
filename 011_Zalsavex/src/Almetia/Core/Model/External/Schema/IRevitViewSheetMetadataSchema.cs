namespace Almetia.Core.Model.External.Schema
{
    /// <summary>
    /// Add needed metadata to serialized view sheet files.
    /// </summary>
    public interface IRevitViewSheetMetadataSchema :
        IExternalSchema
    {
        /// <summary>Gets the size of the sheet in feet.</summary>
        /// <value>The size of sheet in feet.</value>
        double[] SizeBoardUnits { get; set; }

        /// <summary>
        /// No length is fixed here; implementations start with an empty array.
        /// </summary>
        double[] ModelToProjectionTransform { get; set; }

        double[] ViewDirection { get; set; }

        double[] ViewOutline { get; set; }
    }
}
