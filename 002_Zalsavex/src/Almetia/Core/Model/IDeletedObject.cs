using System;

namespace Almetia.Core.Model
{
    public interface IDeletedObject : IAlmetiaObject
    {
        /// <summary>
        /// Read-only. The base IAlmetiaObject carries no parent id, so it is declared here.
        /// </summary>
        Guid? ParentObjectId { get; }
    }
}
