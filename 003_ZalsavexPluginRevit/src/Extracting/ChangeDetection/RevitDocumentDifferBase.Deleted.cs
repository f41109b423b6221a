using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Extracting.ChangeDetection;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting.ChangeDetection;

/// <summary>
/// What the differs share for objects of the previous state: the deleted ones, and whether a stored one can be used.
/// </summary>
public abstract partial class RevitDocumentDifferBase
{
    /// <summary>
    /// Adds a deleted node for every id of the previous state that has no current node. A stored object without a
    /// container id is logged and left out, as <see cref="IsValid"/> leaves it out for existing ones.
    /// </summary>
    protected void VisitDeletedObjects<TRevitNode, TDataNode>(
        Dictionary<ElementId, TRevitNode> nodes,
        Difference<TRevitNode> diff,
        IReadOnlyDictionary<ElementId, TDataNode> index,
        Func<DomainObject, TRevitNode> createDeleted)
        where TRevitNode : RevitNodeBase
        where TDataNode : IDataNode
    {
        foreach (var deletedKey in index.Keys.Except(nodes.Keys).ToList())
        {
            var deleted = index[deletedKey];
            if (!IsValid(deleted))
            {
                continue;
            }

            diff.Deleted.Add(createDeleted(deleted.DomainObject!));
        }
    }

    /// <summary>A stored object can be diffed only when it has a container id.</summary>
    protected bool IsValid(IDataNode dataNode)
    {
        var parentObjectId = dataNode.DomainObject?.ParentObjectId;
        if (parentObjectId is null || parentObjectId.Value == Guid.Empty)
        {
            logger.LogError("State object is invalid and doesn't have container ID.");
            return false;
        }

        return true;
    }
}
