/*
 * Tests two converters of domain changes: ChangeConverter, to Almetia wire objects and back, and
 * DomainToGrpcChangesetConverter, to gRPC entities. Both drop changes whose object is null; the
 * gRPC converter also drops a plain DomainObject. A deletion becomes a tombstone or an entity
 * marked Deleted.
 */
using Almetia.Core.Model;
using Xunit;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Core.Transport.V2.Converters;

namespace Zalsavex.Plugin.Core.Tests;

public class ChangesetTests
{
    [Fact]
    public void CommentChangesTravelToTheWireModelAndBack()
    {
        var comment = new DomainComment { ObjectId = Guid.NewGuid(), Content = "Check this beam", TargetPoint = new DomainPoint3D(1, 2, 3) };
        // Only ids are set, because it is sent as a deletion.
        var deleted = new DomainComment { ObjectId = Guid.NewGuid(), ParentObjectId = Guid.NewGuid() };

        var wire = ChangeConverter.ToAlmetia(new[]
        {
            new DomainChange { Object = comment, ChangeType = DomainChangeType.Create },
            new DomainChange { Object = deleted, ChangeType = DomainChangeType.Delete },
            new DomainChange { Object = null, ChangeType = DomainChangeType.Modify },
        }).ToList();

        // Three changes go in and two come out: the change with a null object is dropped.
        Assert.Equal(2, wire.Count);
        // The deletion becomes a tombstone that carries both the object id and the parent id.
        var tombstone = Assert.IsType<AlmetiaDeletedObject>(wire[1].AlmetiaObject);
        Assert.Equal(deleted.ObjectId, tombstone.ObjectId);
        Assert.Equal(deleted.ParentObjectId, tombstone.ParentObjectId);
        Assert.Equal(5u, tombstone.DeletedAlmetiaObjectType);

        // Converting back restores the order and change types of the two surviving changes.
        var back = ChangeConverter.ToDomain(wire).ToList();
        var created = Assert.IsType<DomainComment>(back[0].Object);
        Assert.Equal(DomainChangeType.Create, back[0].ChangeType);
        Assert.Equal("Check this beam", created.Content);
        Assert.Equal(new DomainPoint3D(1, 2, 3).ToString(), created.TargetPoint.ToString());
        Assert.Equal(DomainChangeType.Delete, back[1].ChangeType);
        // The deletion comes back with the same object id; only the id is checked.
        Assert.Equal(deleted.ObjectId, back[1].Object!.ObjectId);
    }

    [Fact]
    public void ChangesetBecomesOneEntityPerSupportedObject()
    {
        var level = new DomainLevel { ObjectId = Guid.NewGuid(), Name = "L1" };
        var removed = new DomainDeletedChangeObject { ObjectId = Guid.NewGuid() };
        var changeset = new DomainChangeset
        {
            Changes =
            {
                new DomainChange { Object = level, ChangeType = DomainChangeType.Create },
                new DomainChange { Object = removed, ChangeType = DomainChangeType.Delete },
                new DomainChange { Object = new DomainObject { ObjectId = Guid.NewGuid() }, ChangeType = DomainChangeType.Create },
                new DomainChange { Object = null, ChangeType = DomainChangeType.Modify },
            }
        };

        var entities = DomainToGrpcChangesetConverter.ToEntities(changeset, Guid.NewGuid());

        // Four changes go in and two entities come out: the plain DomainObject and the null change
        // are dropped. The level becomes an entity with components and no Deleted marker; the
        // removed object becomes a Deleted entity with no components.
        Assert.Equal(2, entities.Count);
        Assert.Null(entities[0].Deleted);
        Assert.NotEmpty(entities[0].Components);
        Assert.NotNull(entities[1].Deleted);
        Assert.Empty(entities[1].Components);
    }
}
