using Almetia.Core.Model.External.Common;
using Almetia.Core.Model.External.Rhino;
using Almetia.Core.Model.External.Revit;

namespace Almetia.Core.Model.External
{
    /// <summary>
    /// One slot per source-application schema. Any slot may be null when the object did not come
    /// from that application.
    /// </summary>
    public sealed class ExternalProperties
    {
        #region Properties

        /// <summary>Gets or sets the common top level asset schema.</summary>
        /// <value>The common top level asset schema.</value>
        public CommonTopLevelAssetSchema CommonTopLevelAsset { get; set; }

        /// <summary>Gets or sets the Revit element.</summary>
        /// <value>The Revit element.</value>
        public RevitObjectBaseSchema RevitObjectBase { get; set; }

        /// <summary>Gets or sets the Revit symbol.</summary>
        /// <value>The Revit symbol.</value>
        public RevitSymbolMetadataSchema RevitSymbolMetadata { get; set; }

        /// <summary>Gets or sets the Revit view sheet metadata.</summary>
        /// <value>The Revit view sheet metadata.</value>
        public RevitViewSheetMetadataSchema RevitViewSheetMetadata { get; set; }

        /// <summary>Gets or sets the Revit view sheet instance metadata.</summary>
        /// <value>The Revit view sheet instance metadata.</value>
        public RevitViewSheetInstanceMetadataSchema RevitViewSheetInstanceMetadata { get; set; }

        /// <summary>Gets or sets the Revit view metadata.</summary>
        /// <value>The Revit view metadata.</value>
        public RevitViewMetadataSchema RevitViewMetadata { get; set; }

        /// <summary>Gets or sets the Rhino object properties.</summary>
        /// <value>The Rhino object properties.</value>
        public RhinoObjectBaseSchema RhinoObjectBase { get; set; }

        #endregion Properties
    }
}
