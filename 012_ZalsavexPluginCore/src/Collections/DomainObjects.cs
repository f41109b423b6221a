using System.Collections.Generic;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Collections;

/// <summary>
/// Represents a collection of domain objects.
/// </summary>
public class DomainObjects : List<DomainObject>
{
    /// <summary>
    /// Creates a new instance of DomainObjects.
    /// </summary>
    public DomainObjects()
    {
            
    }

    /// <summary>
    /// Creates a new instance of DomainObjects containing the provided domain object.
    /// </summary>
    public DomainObjects(DomainObject domainObject)
    {
        domainObject.ThrowIfNull(nameof(domainObject));
        // The null check keeps the single-item form from ever holding a null entry.
        Add(domainObject);
    }

    /// <summary>
    /// Creates a new instance of DomainObjects containing the provided domain objects.
    /// </summary>
    public DomainObjects(IEnumerable<DomainObject> domainObjects) : base(domainObjects)
    {
            
    }
}
