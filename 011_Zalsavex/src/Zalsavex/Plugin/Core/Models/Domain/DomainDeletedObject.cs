namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A notification that an object was deleted on the server; DeletedObjectType is the server's
/// object type number.
/// </summary>
public class DomainDeletedObject
{
    public DomainDeletedObject(Guid objectId, uint deletedObjectType)
    {
        ObjectId = objectId;
        DeletedObjectType = deletedObjectType;
    }

    public Guid ObjectId { get; }

    public uint DeletedObjectType { get; }
}
