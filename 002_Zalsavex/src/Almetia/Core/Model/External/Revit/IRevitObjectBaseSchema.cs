/*
 * A Revit element id as a read-only long, plus a read-only Guid version.
 */
using System;
using Almetia.Core.Model.External;

namespace Almetia.Core.Model.External.Revit
{   
    public interface IRevitObjectBaseSchema : IExternalSchema
    {
        long ElementId { get; }
        Guid Version { get; }
    }
}
