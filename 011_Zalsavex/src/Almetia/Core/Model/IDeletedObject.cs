/*
 * Describes a deleted object, exposing its parent's id read-only; it may be null.
 */
using System;

namespace Almetia.Core.Model
{
    public interface IDeletedObject : IAlmetiaObject
    {
        Guid? ParentObjectId { get; }
    }
}
