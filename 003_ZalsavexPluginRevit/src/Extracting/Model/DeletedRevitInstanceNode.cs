#nullable enable
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Revit.Extracting.Model;

/// <summary>
/// Represents a Zalsavex-tracked object that is absent from its Revit source document.
/// </summary>
public sealed class DeletedRevitInstanceNode : RevitInstanceNodeBase
{
    /// <param name="sceneStateObject">The saved metadata for the missing object.</param>
    public DeletedRevitInstanceNode(DomainObject sceneStateObject)
        : base((Instance?)null, (ElementType?)null)
    {
        // The instance and type are always null, so the stored domain object is the only source of
        // data for a deleted node.
        DomainObject = sceneStateObject;
    }
}
