/*
 * A List of DomainObject with one constructor for a single object and one that copies the items of
 * a sequence into the new list.
 */
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Collections
{
    public class DomainObjects : List<DomainObject>
    {
        public DomainObjects()
        {
        }

        public DomainObjects(DomainObject domainObject)
        {
            domainObject.ThrowIfNull("domainObject");
            this.Add(domainObject);
        }

        /// <summary>
        /// List's sequence constructor copies the items, so later changes to the source sequence do
        /// not reach this list.
        /// </summary>
        public DomainObjects(IEnumerable<DomainObject> domainObjects)
            : base(domainObjects)
        {
        }
    }
}
