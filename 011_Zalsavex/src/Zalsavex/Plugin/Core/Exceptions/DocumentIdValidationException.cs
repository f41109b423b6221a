/*
 * Asset validation exception that also records an old and a new id. Unlike the asset, both ids can
 * be set after construction.
 */
using System;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Exceptions;

public class DocumentIdValidationException : AssetValidationException
{
    public Guid OldId { get; set; }
    public Guid NewId { get; set; }

    public DocumentIdValidationException(
        DomainThreeDModelDynamicAsset asset,
        Guid oldId,
        Guid newId) :
        base(asset)
    {
        OldId = oldId;
        NewId = newId;
    }
}
