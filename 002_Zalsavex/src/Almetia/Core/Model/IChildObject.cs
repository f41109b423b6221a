/*
 * A nullable parent id; unlike IDeletedObject's read-only ParentObjectId, this one can be set.
 */
using System;

namespace Almetia.Core.Model
{ 
    public interface IChildObject
    {
        Guid? ParentObjectId { get; set; }
    }
}
