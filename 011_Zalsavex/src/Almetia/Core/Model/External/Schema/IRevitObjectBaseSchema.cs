using System;

namespace Almetia.Core.Model.External.Schema
{
    /// <summary>
    /// Revit property needed by all Almetia objects originating from Revit
    /// </summary>
    public interface IRevitObjectBaseSchema :
        IExternalSchema
    {
        /// <summary>
        /// Revit element id of the element from which this object originates.
        /// </summary>
        long ElementId { get; set; }

        /// <summary>
        /// Duplicated from Element Version Guid.Net Guid (DocumentId)
        /// </summary>
        Guid Version { get; set; }
    }
}
