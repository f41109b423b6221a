/*
 * Extends IExternalSchema with a single read-only int, RowIndex.
 */
using Almetia.Core.Model.External;

namespace Almetia.Core.Model.External.Revit
{ 
    public interface IRevitViewSheetInstanceMetadataSchema : IExternalSchema
    {
        int RowIndex { get; }
    }
}
