using System;
using Almetia.Core.Model.External.Schema;

namespace Almetia.Core.Model.External.Revit
{
    /// <summary>
    /// Add needed metadata to serialized view sheet files.
    /// </summary>
    public class RevitViewSheetMetadataSchema : IRevitViewSheetMetadataSchema
    {
        /// <summary>Gets or sets the size of the sheet in feet.</summary>
        /// <value>The size of sheet in feet.</value>
        public double[] SizeBoardUnits { get; set; } = Array.Empty<double>();

        /// <summary>
        /// Defaults to an empty array rather than null, so readers can check Length without a null
        /// check.
        /// </summary>
        public double[] ModelToProjectionTransform { get; set; } = Array.Empty<double>();

        public double[] ViewDirection { get; set; } = Array.Empty<double>();

        public double[] ViewOutline { get; set; } = Array.Empty<double>();
    }
}
