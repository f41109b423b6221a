/*
 * Builds relationship messages that point at entities by id, each Guid being written as big-endian
 * bytes by GuidSerializationHelper and copied into a ByteString.
 */
using Xv1 = Zalsavex.Extension.V1;
using Cv1 = Zalsavex.Data.Core.V1;
using Mv1 = Zalsavex.Data.Model.V1;
using G = Zalsavex.Data.Geometry.V1;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

internal static class GrpcRelationshipFactory
{
  public static Cv1.Member CreateMember(Guid targetEntityId)
  {
    return new Cv1.Member
    {
      Target = new Xv1.EntityReference
      {
        EntityId = Google.Protobuf.ByteString.CopyFrom(Utilities.GuidSerializationHelper.ToBigEndianBytes(targetEntityId))
      }
    };
  }

  /// <summary>
  /// Sets only the entity reference with no model reference, so the target is resolved within the
  /// same model.
  /// </summary>
  public static Cv1.Instance CreateSameModelInstance(Guid referencedEntityId)
  {
    return new Cv1.Instance
    {
      Entity = new Xv1.EntityReference
      {
        EntityId = Google.Protobuf.ByteString.CopyFrom(Utilities.GuidSerializationHelper.ToBigEndianBytes(referencedEntityId))
      }
    };
  }

  /// <summary>
  /// Points at the sentinel entity id inside the linked model, the id that FlatSceneBuilder reads
  /// as a model's top-level document, and adds the model id and version. FlatSceneBuilder collects
  /// that model id into LinkedModelIds.
  /// </summary>
  public static Cv1.Instance CreateCrossModelInstance(Guid linkedModelId, int version)
  {
    return new Cv1.Instance
    {
      Entity = new Xv1.EntityReference
      {
        EntityId = Google.Protobuf.ByteString.CopyFrom(Utilities.GuidSerializationHelper.ToBigEndianBytes(Zalsavex.Plugin.Core.Utilities.PersistenceModelIdHelper.SentinelEntityId))
      },
      Model = new Xv1.ModelReference
      {
        ModelId = Google.Protobuf.ByteString.CopyFrom(Utilities.GuidSerializationHelper.ToBigEndianBytes(linkedModelId)),
        ModelVersion = version
      }
    };
  }

  /// <summary>
  /// Presents names a source entity, whereas Member and PlanarReference name a target.
  /// </summary>
  public static Cv1.Presents CreatePresents(Guid sourceEntityId)
  {
    return new Cv1.Presents
    {
      Source = new Xv1.EntityReference
      {
        EntityId = Google.Protobuf.ByteString.CopyFrom(Utilities.GuidSerializationHelper.ToBigEndianBytes(sourceEntityId))
      }
    };
  }

  public static Mv1.PlanarReference CreatePlanarReference(Guid levelEntityId)
  {
    return new Mv1.PlanarReference
    {
      Target = new Xv1.EntityReference
      {
        EntityId = Google.Protobuf.ByteString.CopyFrom(Utilities.GuidSerializationHelper.ToBigEndianBytes(levelEntityId))
      }
    };
  }
}
