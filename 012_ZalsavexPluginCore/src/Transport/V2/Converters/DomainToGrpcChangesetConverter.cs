/*
 * Turns a domain changeset into a flat list of gRPC wire Entity values. The changeset overload
 * walks each change, skips null changes and changes without an object, and passes each object to
 * the per-object overload. That overload expands sheets and deleted sheets through the sheet
 * converter, which can return several entities. Every other object goes through ToEntity, whose
 * single result is wrapped in an array, or becomes an empty array when it is null. ToEntity picks
 * a converter by the object's runtime type, and it converts spaces and hosted openings only when a
 * standard library is supplied.
 */
using System;
using System.Collections.Generic;
using Almetia.Core;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Plugin.Core.Domain.Data.Spatial;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Transport.V2.HostedOpening;
using Zalsavex.Plugin.Core.Transport.V2.NativeGeometry;
using Zalsavex.Plugin.Core.Utilities;
using V1 = Zalsavex.Api.V1;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters
{
   public static class DomainToGrpcChangesetConverter
   {
      /// <summary>
      /// Returns an empty list, never null, when the changeset or its Changes is null. modelAssets,
      /// instanceProperties and library reach every object unchanged, so each change is converted
      /// under the same settings.
      /// </summary>
      public static List<Entity> ToEntities(DomainChangeset changeset, Guid modelAssetId, bool instanceProperties = false, IReadOnlyList<DomainThreeDModelDynamicAsset> modelAssets = null, StandardLibraryModel? library = null)
      {
         var result = new List<Entity>();

         if (changeset?.Changes == null)
            return result;

         foreach (var change in changeset.Changes)
         {
            if (change?.Object == null)
               continue;

            result.AddRange(ToEntities(change.Object, modelAssetId, modelAssets, instanceProperties, library));
         }

         return result;
      }
      
      /// <summary>
      /// Sheets and deleted sheets are matched here, ahead of ToEntity, so that they reach the
      /// sheet converter. Any other deleted object falls through to ToEntity's generic deletion arm
      /// and yields a single entity.
      /// </summary>
      public static IReadOnlyList<Entity> ToEntities(DomainObject domainObject, Guid modelAssetId, IEnumerable<DomainThreeDModelDynamicAsset> modelAssets, bool instanceProperties, StandardLibraryModel? library = null)
      {
         return domainObject switch
         {
            DomainSheet domainSheet => DomainSheetToEntityConverter.ToEntities(domainSheet, modelAssetId, library),

            DomainDeletedChangeObject { DeletedObject: DomainSheet deletedSheet } => DomainSheetToEntityConverter.ToDeletedEntities(deletedSheet),

            _ => ToEntity(domainObject, modelAssetId, modelAssets, instanceProperties, library) is { } entity ? new[] { entity } : Array.Empty<Entity>()
         };
      }

      /// <summary>
      /// C# takes the first arm that matches, so a type listed after one of its base types would
      /// never reach its own arm. Unrecognised types give null, which callers turn into an empty
      /// array or drop.
      /// </summary>
      public static Entity ToEntity(DomainObject domainObject, Guid modelAssetId, IEnumerable<DomainThreeDModelDynamicAsset> modelAssets, bool instanceProperties, StandardLibraryModel? library = null) => domainObject switch
      {
         DomainThreeDModelDynamicAsset domainDocument => ThreeDModelDynamicAssetToEntityConverter.ToEntity(domainDocument, modelAssetId),
         DomainStaticAsset domainStaticAsset => DomainStaticAssetToEntityConverter.ToEntity(domainStaticAsset, modelAssetId),
         DomainAssetInstance domainAssetInstance => AssetInstanceToEntityConverter.ToEntity(domainAssetInstance, modelAssetId, modelAssets, instanceProperties),
         DomainMesh domainMesh => AlmetiaMeshToEntityConverter.ToEntity(domainMesh, modelAssetId),

         // Native geometry converters then Space converter which requires instantiation.
         DomainParametricWallAsset domainParametricWallAsset => NativeConverter<ParametricWallAssetToEntityConverter>.Default.Convert(domainParametricWallAsset, modelAssetId),
         DomainParametricWall domainParametricWall => NativeConverter<ParametricWallToEntityConverter>.Default.Convert(domainParametricWall, modelAssetId, instanceProperties),
         
         DomainLevel domainLevel => DomainLevelToEntityConverter.ToEntity(domainLevel, modelAssetId),
         
         DomainBoundarySlabAsset domainSlabAsset => NativeConverter<BoundarySlabAssetToEntityConverter>.Default.Convert(domainSlabAsset, modelAssetId),
         DomainBoundarySlab domainSlab => NativeConverter<BoundarySlabToEntityConverter>.Default.Convert(domainSlab, modelAssetId, instanceProperties),
         
         DomainSpace { } domainSpace when library is { } standardLibrary => 
            new DomainSpaceToEntityConverter(standardLibrary).Convert(domainSpace, modelAssetId),
         
         DomainHostedOpening { } domainHostedOpening  when library is { } standardLibrary =>
            HostedOpeningToEntityConverter.ToEntity(domainHostedOpening, modelAssetId, standardLibrary),
         
         DomainCurve domainCurve => DomainCurveToEntityConverter.ToEntity(domainCurve, modelAssetId),
         DomainCurves domainCurves => DomainCurvesToEntityConverter.ToEntity(domainCurves),

         DomainDeletedChangeObject => new Entity
         {
            EntityId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(domainObject.ObjectId)),
            Deleted = new Empty()
         },

         _ => null
      };

      /// <summary>
      /// Holds one instance per converter type T, created when Default is first read and then
      /// shared by every later call, so any state a converter keeps is shared as well.
      /// </summary>
      private static class NativeConverter<T> where T : new()
      {
         public static readonly T Default = new();
      }
   }
}
