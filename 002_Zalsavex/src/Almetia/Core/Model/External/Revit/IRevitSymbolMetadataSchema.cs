/*
 * Extends IExternalSchema with a single read-only long, GeometrySymbolId.
 */
using Almetia.Core.Model.External;

namespace Almetia.Core.Model.External.Revit
{ 
    public interface IRevitSymbolMetadataSchema : IExternalSchema
    {
        long GeometrySymbolId { get; }
    }
}
