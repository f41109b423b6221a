using System;
using Almetia.Core.Model.External.Schema;

namespace Almetia.Core.Model.External.Revit
{
    /// <summary>
    /// Revit property needed by all Almetia objects originating from Revit
    /// </summary>
    public class RevitObjectBaseSchema : IRevitObjectBaseSchema
    {
        /// <summary>
        /// Revit element id of the element from which this object originates.
        /// </summary>
        public long ElementId { get; set; }

        /// <summary>
        /// Duplicated from Element Version Guid.Net Guid (DocumentId)
        /// </summary>
        public Guid Version { get; set; }
    }
}
