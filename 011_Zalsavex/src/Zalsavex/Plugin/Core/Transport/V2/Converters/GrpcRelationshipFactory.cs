/*
 * Builds relationship messages that point at entities or models by id. Each Guid is turned into
 * bytes by GuidSerializationHelper.ToBigEndianBytes and copied into a ByteString. Member and
 * PlanarReference put the id in Target, Presents puts it in Source, and Instance puts it in
 * Entity.
 */
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Extension.V1;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters
{
  internal static class GrpcRelationshipFactory
  {
    public static Member CreateMember(System.Guid targetEntityId)
    {
      return new Member
      {
        Target = new EntityReference
        {
          EntityId = Google.Protobuf.ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(targetEntityId)),
        },
      };
    }

    public static Instance CreateSameModelInstance(System.Guid referencedEntityId)
    {
      return new Instance
      {
        Entity = new EntityReference
        {
          EntityId = Google.Protobuf.ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(referencedEntityId)),
        },
      };
    }

    /// <summary>
    /// The entity reference carries PersistenceModelIdHelper.SentinelEntityId rather than a real
    /// entity. The referenced content is named by the linked model id plus its version.
    /// </summary>
    public static Instance CreateCrossModelInstance(System.Guid linkedModelId, int version)
    {
      // Entity field = sentinel GUID;
      // Model field = the linked model id + version.
      return new Instance
      {
        Entity = new EntityReference
        {
          EntityId = Google.Protobuf.ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(PersistenceModelIdHelper.SentinelEntityId)),
        },
        Model = new ModelReference
        {
          ModelId = Google.Protobuf.ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(linkedModelId)),
          ModelVersion = version,
        },
      };
    }

    public static Presents CreatePresents(System.Guid sourceEntityId)
    {
      return new Presents
      {
        Source = new EntityReference
        {
          EntityId = Google.Protobuf.ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(sourceEntityId)),
        },
      };
    }

    public static PlanarReference CreatePlanarReference(System.Guid levelEntityId)
    {
      return new PlanarReference
      {
        Target = new EntityReference
        {
          EntityId = Google.Protobuf.ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(levelEntityId)),
        },
      };
    }
  }
}
