using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Core.Conversions;

/// <summary>
/// Hands out the object ids of the meshes (or other parts) one source object becomes, by index.
/// Known ids (a seed id for index 0, or the ids a previous export used) are reused so the object
/// tree stays stable across exports; any other index gets a new id, which is then kept for that
/// index.
/// </summary>
public class UniqueZalsavexObjectIdProvider
{
    private readonly List<Guid> ids;

    public UniqueZalsavexObjectIdProvider()
    {
        ids = new List<Guid>();
    }

    public UniqueZalsavexObjectIdProvider(Guid firstId)
    {
        ids = new List<Guid> { firstId };
    }

    public UniqueZalsavexObjectIdProvider(IEnumerable<Guid> existingIds)
    {
        ids = existingIds.ThrowIfNull(nameof(existingIds)).ToList();
    }

    public Guid GetZalsavexId()
    {
        return GetZalsavexId(0);
    }

    public Guid GetZalsavexId(int index)
    {
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        lock (ids)
        {
            while (ids.Count <= index)
            {
                ids.Add(Guid.NewGuid());
            }

            return ids[index];
        }
    }
}
