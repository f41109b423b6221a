namespace Zalsavex.Plugin.Core.Transport.Converters
{
  using System.Linq;
  using Domain = Zalsavex.Plugin.Core.Models.Domain;

  /// Converter between Domain and Almetia objects.
  public static class ObjectConverter
  {
    private const string FlatSceneDomainKindPropertyKey = "zalsavex/flatSceneDomainKind";
    /// <summary>
    /// The only marker value ToAlmetia treats as a board; any other value under the key, including
    /// one in a different letter case, falls through to the generic path because C# string equality
    /// is ordinal.
    /// </summary>
    private const string FlatSceneDomainKindBoard = "board";

    /// Converts an Almetia object to a Domain object.
    /// The object to convert.
    /// The converted Domain object.
    public static Zalsavex.Plugin.Core.Models.Domain.DomainObject ToDomain( Almetia.Core.Model.IAlmetiaObject almetiaObject )
    {
      // A null input yields null, not an empty DomainObject, so callers must null-check the
      // result.
      if( almetiaObject == null )
        return null;

      // The first matching type test wins, so if one of these Almetia types derives from another
      // tested further down, it has to stay above it; moving a case lower would send such objects
      // to the more general mapper.
      if( almetiaObject is Almetia.Core.Model.Assets.SheetSet almetiaSheetSet )
        return AssetConverter.ToDomain( almetiaSheetSet );

      if( almetiaObject is Almetia.Core.Model.Assets.ThreeDModelDynamicAsset almetiaThreeDModelDynamicAsset )
        return AssetConverter.ToDomain( almetiaThreeDModelDynamicAsset );

      if( almetiaObject is Almetia.Core.Model.Assets.Sheet almetiaSheet )
        return AssetConverter.ToDomain( almetiaSheet );

      if( almetiaObject is Almetia.Core.Model.Assets.ViewAsset almetiaViewAsset )
        return AssetConverter.ToDomain( almetiaViewAsset );

      // Viewports and view annotation symbols use the private mappers below, which also read their
      // view reference and, for viewports, scale and bounds.
      if( almetiaObject is Almetia.Core.Model.Viewport almetiaViewport )
        return AlmetiaViewportToDomain( almetiaViewport );

      if( almetiaObject is Almetia.Core.Model.ViewAnnotationSymbol almetiaViewAnnotationSymbol )
        return AlmetiaViewAnnotationSymbolToDomain( almetiaViewAnnotationSymbol );

      if( almetiaObject is Almetia.Core.Model.Assets.StaticAsset almetiaStaticAsset )
        return AssetConverter.ToDomain( almetiaStaticAsset );

      // Core and external asset instances both become DomainAssetInstance, but only the core one
      // keeps its ObjectId and Order; the external one is given Guid.Empty and no Order.
      if( almetiaObject is Almetia.Core.Model.Assets.AlmetiaAssetInstance almetiaCoreAssetInstance )
        return AlmetiaCoreAssetInstanceToDomain( almetiaCoreAssetInstance );

      if( almetiaObject is Almetia.Core.Model.Assets.ExternalAssetInstance almetiaExternalAssetInstance )
        return AlmetiaCoreExternalAssetInstanceToDomain( almetiaExternalAssetInstance );

      // AlmetiaMesh is checked before AlmetiaPoint.
      if( almetiaObject is Almetia.Core.Model.Geometry.AlmetiaMesh almetiaMesh )
        return AlmetiaMeshToDomain( almetiaMesh );

      // External mesh, point, line and polyline variants map to the same domain types as their
      // Almetia counterparts but without an ObjectId, so the domain object keeps whatever default
      // its type gives.
      if( almetiaObject is Almetia.Core.Model.Geometry.ExternalMesh externalMesh )
        return ExternalMeshToDomain( externalMesh );

      if( almetiaObject is Almetia.Core.Model.Geometry.AlmetiaPoint almetiaPoint )
        return AlmetiaPointToDomain( almetiaPoint );

      if( almetiaObject is Almetia.Core.Model.Geometry.ExternalPoint externalPoint )
        return ExternalPointToAlmetiaPointDomain( externalPoint );

      if( almetiaObject is Almetia.Core.Model.Geometry.AlmetiaLine almetiaLine )
        return AlmetiaLineToDomain( almetiaLine );

      if( almetiaObject is Almetia.Core.Model.Geometry.ExternalLine externalLine )
        return ExternalLineToAlmetiaLineDomain( externalLine );

      if( almetiaObject is Almetia.Core.Model.Geometry.AlmetiaPolyLine almetiaPolyLine )
        return AlmetiaPolyLineToDomain( almetiaPolyLine );

      if( almetiaObject is Almetia.Core.Model.Geometry.ExternalPolyLine externalPolyLine )
        return ExternalPolyLineToAlmetiaPolyLineDomain( externalPolyLine );

      // Comments go to CommentConverter; the deleted-marker and board tests that follow are only
      // reached by objects that matched none of the earlier cases.
      if( almetiaObject is Almetia.Core.Model.AlmetiaComment almetiaComment )
        return CommentConverter.ToDomain( almetiaComment );

      // Handle deleted object marker (AlmetiaDeletedObject from almetia-core).
      if( almetiaObject is Almetia.Core.Model.AlmetiaDeletedObject deletedObject  )
      {
        // We're expecting almetiaDeletedObject to have ObjectId, ParentObjectId, and DeletedAlmetiaObjectType set.
        if( deletedObject.ObjectId != System.Guid.Empty )
        {
          // An empty parent Guid becomes null, so consumers only need to test HasValue. ToAlmetia
          // turns null back into Guid.Empty.
          return new Domain.DomainDeletedChangeObject {
            ObjectId = deletedObject.ObjectId,
            ParentObjectId = deletedObject.ParentObjectId.HasValue && deletedObject.ParentObjectId.Value != System.Guid.Empty ? deletedObject.ParentObjectId : null,
            DeletedAlmetiaObjectType = deletedObject.DeletedAlmetiaObjectType.GetValueOrDefault()
          };
        }
        // A deleted marker with an empty ObjectId has nothing to identify, so it converts to null
        // rather than falling through to the generic mapper below.
        return null;
      }
      // Boards are handled explicitly so BoardToDomain gets called.
      if( almetiaObject is Almetia.Core.Model.Board almetiaBoard )
      {
        // If BoardConverter returns null the whole conversion returns null; otherwise only id,
        // name, creator and timestamps are taken from its result.
        var boardDomain = BoardConverter.ToDomain( almetiaBoard );
        if( boardDomain == null )
          return null;
        // Properties are copied into a new dictionary so that adding the marker below leaves the
        // Almetia board's own dictionary untouched; a null dictionary becomes an empty one.
        var boardProperties = almetiaBoard.Properties != null
          ? new System.Collections.Generic.Dictionary<string, string>( almetiaBoard.Properties )
          : new System.Collections.Generic.Dictionary<string, string>(); 
        // The indexer overwrites any existing value under the key, so every board leaving this
        // branch is tagged "board".
        boardProperties[FlatSceneDomainKindPropertyKey] = FlatSceneDomainKindBoard;
        // The result is a plain DomainObject, not a DomainBoard; the marker property is how
        // ToAlmetia later recognises it as a board.
        return new Zalsavex.Plugin.Core.Models.Domain.DomainObject {
            ObjectId = boardDomain.ObjectId,
            Name = boardDomain.Name,
            CreatedByUser = boardDomain.CreatedByUser,
            CreatedTimestamp = boardDomain.CreatedTimestamp,
            ModifiedTimestamp = boardDomain.ModifiedTimestamp,
            Properties = boardProperties
        };
      }
      // Fallback for any other object. Objects that are not IKnownAlmetiaObject get Guid.Empty as
      // their ObjectId.
      var known = almetiaObject as Almetia.Core.Model.IKnownAlmetiaObject;
      string nameStr = null;
      // "name" takes precedence over "almetia/name". With neither key present, Name stays null.
      if( almetiaObject.Properties != null && almetiaObject.Properties.TryGetValue( "name", out var n ) )
        nameStr = n;
      else if( almetiaObject.Properties != null && almetiaObject.Properties.TryGetValue( "almetia/name", out var n2 ) )
        nameStr = n2;
      // Properties is assigned directly, not copied here, so the domain object and the Almetia
      // object hold the same reference. ParentObjectId is the ContainerId for IContainedObject and
      // null for anything else.
      var domainObject = new Zalsavex.Plugin.Core.Models.Domain.DomainObject {
        Name = nameStr,
        ObjectId = ( known )?.ObjectId ?? System.Guid.Empty,
        ParentObjectId = ( almetiaObject as Almetia.Core.Model.IContainedObject )?.ContainerId,
        Properties = almetiaObject.Properties,
        SourceProperties = SourcePropertiesConverter.ToDomain( almetiaObject.SourceProperties ),
        ExternalProperties = ExternalPropertiesConverter.ToDomain( almetiaObject.ExternalProperties )
      };
      // The matrix is only written when present, so a null leaves the DomainObject's initial value
      // in place.
      if( almetiaObject.TransformationMatrix != null )
        domainObject.TransformationMatrix = almetiaObject.TransformationMatrix;

      return domainObject;
    }

    /// Converts a Domain object to an Almetia object.
    /// The object to convert.
    /// The converted Almetia object.
    public static Almetia.Core.Model.IAlmetiaObject ToAlmetia( Zalsavex.Plugin.Core.Models.Domain.DomainObject domainObject )
    {
      // A null input yields null.
      if( domainObject == null )
        return null;

      if( domainObject is Zalsavex.Plugin.Core.Models.Domain.DomainSheetSet domainSheetSet )
        return AssetConverter.ToAlmetia( domainSheetSet );

      if( domainObject is Zalsavex.Plugin.Core.Models.Domain.DomainThreeDModelDynamicAsset domainThreeDModelDynamicAsset )
        return AssetConverter.ToAlmetia( domainThreeDModelDynamicAsset );

      if( domainObject is Zalsavex.Plugin.Core.Models.Domain.DomainSheet domainSheet )
        return AssetConverter.ToAlmetia( domainSheet );

      if( domainObject is Zalsavex.Plugin.Core.Models.Domain.DomainViewAsset domainViewAsset )
        return AssetConverter.ToAlmetia( domainViewAsset );

      // The viewport, annotation symbol and asset instance mappers return null when the domain
      // ObjectId is Guid.Empty.
      if( domainObject is Zalsavex.Plugin.Core.Models.Domain.DomainViewport domainViewport )
        return DomainViewportToAlmetia( domainViewport );

      if( domainObject is Zalsavex.Plugin.Core.Models.Domain.DomainViewAnnotationSymbol domainViewAnnotationSymbol )
        return DomainViewAnnotationSymbolToAlmetia( domainViewAnnotationSymbol );

      if( domainObject is Zalsavex.Plugin.Core.Models.Domain.DomainStaticAsset domainStaticAsset )
        return AssetConverter.ToAlmetia( domainStaticAsset );

      // Asset instances converted from an ExternalAssetInstance carry Guid.Empty as ObjectId, so
      // they come back from this case as null.
      if( domainObject is Zalsavex.Plugin.Core.Models.Domain.DomainAssetInstance domainAssetInstance )
        return AlmetiaAssetInstanceDomainToAlmetia( domainAssetInstance );

      if( domainObject is Zalsavex.Plugin.Core.Models.Domain.DomainMesh domainMesh )
        return AlmetiaMeshFromDomain( domainMesh );

      if( domainObject is Zalsavex.Plugin.Core.Models.Domain.DomainPoint domainPoint )
        return AlmetiaPointFromDomain( domainPoint );

      if( domainObject is Zalsavex.Plugin.Core.Models.Domain.DomainLine domainLine )
        return AlmetiaLineFromDomain( domainLine );

      // DomainSpace is tested before DomainPolyline; it is written out as an AlmetiaPolyLine built
      // from its first boundary ring, and gives null when it has no ring of at least two points.
      if( domainObject is Zalsavex.Plugin.Core.Domain.Data.Spatial.DomainSpace domainSpace )
        return AlmetiaPolyLineFromDomainSpace( domainSpace );

      if( domainObject is Zalsavex.Plugin.Core.Models.Domain.DomainPolyline domainPolyLine )
        return AlmetiaPolyLineFromDomain( domainPolyLine );

      if( domainObject is Zalsavex.Plugin.Core.Models.Domain.DomainComment domainComment )
        return CommentConverter.ToAlmetia( domainComment );

      // A deleted marker is only rebuilt when it has an ObjectId; with Guid.Empty it skips this
      // case and continues to the board check and the final fallback.
      if( domainObject is Zalsavex.Plugin.Core.Models.Domain.DomainDeletedChangeObject domainDeletedChangeObject &&
          domainObject.ObjectId != System.Guid.Empty )
      {
        return new Almetia.Core.Model.AlmetiaDeletedObject {
          ObjectId = domainObject.ObjectId,
          ParentObjectId = domainObject.ParentObjectId ?? System.Guid.Empty,
          DeletedAlmetiaObjectType = domainDeletedChangeObject.DeletedAlmetiaObjectType
        };
      }

      if( domainObject.Properties != null &&
          domainObject.Properties.TryGetValue( FlatSceneDomainKindPropertyKey, out var flatSceneKind ) &&
          flatSceneKind == FlatSceneDomainKindBoard )
      {
        // Only id, name, creator and timestamps are passed to BoardConverter; the domain object's
        // Properties, including the marker, are not given to the DomainBoard. A null name becomes
        // an empty string.
        return BoardConverter.ToAlmetia( new Zalsavex.Plugin.Core.Models.Domain.DomainBoard {
          ObjectId = domainObject.ObjectId,
          Name = domainObject.Name ?? string.Empty,
          CreatedByUser = domainObject.CreatedByUser,
          CreatedTimestamp = domainObject.CreatedTimestamp,
          ModifiedTimestamp = domainObject.ModifiedTimestamp
        } );
      }

      // Any domain object that matched no case above gets the result of this helper, which is
      // null.
      return CreateAlmetiaObjectFromDomain();
    }

    private static Almetia.Core.Model.IAlmetiaObject CreateAlmetiaObjectFromDomain()
    {
      return null;
    }

    /// <summary>
    /// A missing domain unit maps to Unit.None; a present one is mapped by UnitConverter.
    /// </summary>
    private static Almetia.Core.Model.Geometry.Unit ParseDomainUnitToAlmetia( Zalsavex.Plugin.Core.Models.Domain.DomainUnit? domainUnit )
    {
      if( domainUnit == null )
        return Almetia.Core.Model.Geometry.Unit.None;

      return UnitConverter.ToAlmetia( domainUnit.Value );
    }

    /// <summary>
    /// Copies an AlmetiaMesh field by field; Vertices and Faces are assigned as they are rather
    /// than copied here, unlike the reverse direction. A missing opacity becomes 1.0, and base
    /// color and blob representations go through the helpers below.
    /// </summary>
    private static Zalsavex.Plugin.Core.Models.Domain.DomainMesh AlmetiaMeshToDomain( Almetia.Core.Model.Geometry.AlmetiaMesh almetiaMesh )
    {
      var domainMesh = new Zalsavex.Plugin.Core.Models.Domain.DomainMesh {
        ObjectId = almetiaMesh.ObjectId,
        ParentObjectId = (almetiaMesh as Almetia.Core.Model.IContainedObject)?.ContainerId,
        Properties = almetiaMesh.Properties,
        Unit = UnitConverter.ToDomain( almetiaMesh.Unit ),
        SourceProperties = SourcePropertiesConverter.ToDomain( almetiaMesh.SourceProperties ),
        ExternalProperties = ExternalPropertiesConverter.ToDomain( almetiaMesh.ExternalProperties ),
        Vertices = almetiaMesh.Vertices,
        Faces = almetiaMesh.Faces,
        BaseColor = ToDomainBaseColor( almetiaMesh.BaseColor ),
        Opacity = almetiaMesh.Opacity ?? 1.0,
        PropertyBlobRepresentations = GetAlmetiaMeshPropertyBlobRepresentations( almetiaMesh )
      };

      return domainMesh;
    }

    /// <summary>
    /// Same mapping as AlmetiaMeshToDomain for an ExternalMesh, except that no ObjectId is set; the
    /// reflection-based blob reader lets one helper serve both mesh types.
    /// </summary>
    private static Zalsavex.Plugin.Core.Models.Domain.DomainMesh ExternalMeshToDomain( Almetia.Core.Model.Geometry.ExternalMesh externalMesh )
    {
      var domainMesh = new Zalsavex.Plugin.Core.Models.Domain.DomainMesh {
        ParentObjectId = (externalMesh as Almetia.Core.Model.IContainedObject)?.ContainerId,
        Properties = externalMesh.Properties,
        Unit = UnitConverter.ToDomain( externalMesh.Unit ),
        SourceProperties = SourcePropertiesConverter.ToDomain( externalMesh.SourceProperties ),
        ExternalProperties = ExternalPropertiesConverter.ToDomain( externalMesh.ExternalProperties ),
        Vertices = externalMesh.Vertices,
        Faces = externalMesh.Faces,
        BaseColor = ToDomainBaseColor( externalMesh.BaseColor ),
        Opacity = externalMesh.Opacity ?? 1.0,
        PropertyBlobRepresentations = GetAlmetiaMeshPropertyBlobRepresentations( externalMesh )
      };

      return domainMesh;
    }

    /// <summary>
    /// Copies the coordinates and metadata of an AlmetiaPoint one to one; X, Y and Z are not
    /// rescaled, only the Unit value itself is mapped.
    /// </summary>
    private static Zalsavex.Plugin.Core.Models.Domain.DomainPoint AlmetiaPointToDomain( Almetia.Core.Model.Geometry.AlmetiaPoint almetiaPoint )
    {
      var domainPoint = new Zalsavex.Plugin.Core.Models.Domain.DomainPoint {
        ObjectId = almetiaPoint.ObjectId,
        ParentObjectId = (almetiaPoint as Almetia.Core.Model.IContainedObject)?.ContainerId,
        Properties = almetiaPoint.Properties,
        Unit = UnitConverter.ToDomain( almetiaPoint.Unit ),
        SourceProperties = SourcePropertiesConverter.ToDomain( almetiaPoint.SourceProperties ),
        ExternalProperties = ExternalPropertiesConverter.ToDomain( almetiaPoint.ExternalProperties ),
        X = almetiaPoint.X,
        Y = almetiaPoint.Y,
        Z = almetiaPoint.Z
      };

      return domainPoint;
    }

    /// <summary>
    /// External counterpart of AlmetiaPointToDomain; it leaves ObjectId unset.
    /// </summary>
    private static Zalsavex.Plugin.Core.Models.Domain.DomainPoint ExternalPointToAlmetiaPointDomain( Almetia.Core.Model.Geometry.ExternalPoint externalPoint )
    {
      var domainPoint = new Zalsavex.Plugin.Core.Models.Domain.DomainPoint {
        ParentObjectId = (externalPoint as Almetia.Core.Model.IContainedObject)?.ContainerId,
        Properties = externalPoint.Properties,
        Unit = UnitConverter.ToDomain( externalPoint.Unit ),
        SourceProperties = SourcePropertiesConverter.ToDomain( externalPoint.SourceProperties ),
        ExternalProperties = ExternalPropertiesConverter.ToDomain( externalPoint.ExternalProperties ),
        X = externalPoint.X,
        Y = externalPoint.Y,
        Z = externalPoint.Z
      };

      return domainPoint;
    }

    /// <summary>
    /// Start and End go through PointConverter, while the line-level Unit is mapped separately by
    /// UnitConverter.
    /// </summary>
    private static Zalsavex.Plugin.Core.Models.Domain.DomainLine AlmetiaLineToDomain( Almetia.Core.Model.Geometry.AlmetiaLine almetiaLine )
    {
      var domainLine = new Zalsavex.Plugin.Core.Models.Domain.DomainLine {
        ObjectId = almetiaLine.ObjectId,
        ParentObjectId = (almetiaLine as Almetia.Core.Model.IContainedObject)?.ContainerId,
        Properties = almetiaLine.Properties,
        Unit = UnitConverter.ToDomain( almetiaLine.Unit ),
        SourceProperties = SourcePropertiesConverter.ToDomain( almetiaLine.SourceProperties ),
        ExternalProperties = ExternalPropertiesConverter.ToDomain( almetiaLine.ExternalProperties ),
        Start = PointConverter.ToDomain( almetiaLine.Start ),
        End = PointConverter.ToDomain( almetiaLine.End )
      };

      return domainLine;
    }

    /// <summary>
    /// External counterpart of AlmetiaLineToDomain; ObjectId stays unset.
    /// </summary>
    private static Zalsavex.Plugin.Core.Models.Domain.DomainLine ExternalLineToAlmetiaLineDomain( Almetia.Core.Model.Geometry.ExternalLine externalLine )
    {
      var domainLine = new Zalsavex.Plugin.Core.Models.Domain.DomainLine {
        ParentObjectId = (externalLine as Almetia.Core.Model.IContainedObject)?.ContainerId,
        Properties = externalLine.Properties,
        Unit = UnitConverter.ToDomain( externalLine.Unit ),
        SourceProperties = SourcePropertiesConverter.ToDomain( externalLine.SourceProperties ),
        ExternalProperties = ExternalPropertiesConverter.ToDomain( externalLine.ExternalProperties ),
        Start = PointConverter.ToDomain( externalLine.Start ),
        End = PointConverter.ToDomain( externalLine.End )
      };

      return domainLine;
    }

    /// <summary>
    /// A null Points collection gives a null Points list here, while an empty one gives an empty
    /// list; points keep their order.
    /// </summary>
    private static Zalsavex.Plugin.Core.Models.Domain.DomainPolyline AlmetiaPolyLineToDomain( Almetia.Core.Model.Geometry.AlmetiaPolyLine almetiaPolyLine )
    {
      // The AlmetiaPolyLine points turned into a list of DomainPoint3D.
      var points = almetiaPolyLine.Points?.Select( point => PointConverter.ToDomain( point ) ).ToList();

      var domainPolyLine = new Zalsavex.Plugin.Core.Models.Domain.DomainPolyline {
        ObjectId = almetiaPolyLine.ObjectId,
        ParentObjectId = (almetiaPolyLine as Almetia.Core.Model.IContainedObject)?.ContainerId,
        Properties = almetiaPolyLine.Properties,
        Unit = UnitConverter.ToDomain( almetiaPolyLine.Unit ),
        SourceProperties = SourcePropertiesConverter.ToDomain( almetiaPolyLine.SourceProperties ),
        ExternalProperties = ExternalPropertiesConverter.ToDomain( almetiaPolyLine.ExternalProperties ),
        Points = points
      };

      return domainPolyLine;
    }

    /// <summary>
    /// External counterpart of AlmetiaPolyLineToDomain, with the same null handling for Points and
    /// no ObjectId.
    /// </summary>
    private static Zalsavex.Plugin.Core.Models.Domain.DomainPolyline ExternalPolyLineToAlmetiaPolyLineDomain( Almetia.Core.Model.Geometry.ExternalPolyLine externalPolyLine )
    {
      var points = externalPolyLine.Points?.Select( point => PointConverter.ToDomain( point ) ).ToList();

      var domainPolyLine = new Zalsavex.Plugin.Core.Models.Domain.DomainPolyline {
        ParentObjectId = (externalPolyLine as Almetia.Core.Model.IContainedObject)?.ContainerId,
        Properties = externalPolyLine.Properties,
        Unit = UnitConverter.ToDomain( externalPolyLine.Unit ),
        SourceProperties = SourcePropertiesConverter.ToDomain( externalPolyLine.SourceProperties ),
        ExternalProperties = ExternalPropertiesConverter.ToDomain( externalPolyLine.ExternalProperties ),
        Points = points
      };

      return domainPolyLine;
    }

    /// <summary>
    /// Needs at least three color components; with fewer, or no color at all, the result is null.
    /// Only the first three are read, so [0.2, 0.4, 0.6, 1.0] gives R 0.2, G 0.4, B 0.6 and drops
    /// the fourth. A missing ColorSpace becomes 0.
    /// </summary>
    private static Zalsavex.Plugin.Core.Models.Domain.DomainBaseColor ToDomainBaseColor( Almetia.Core.Model.Geometry.BaseColor almetiaBaseColor )
    {
      if( almetiaBaseColor?.Color == null || almetiaBaseColor.Color.Count < 3 )
        return null;
      return new Zalsavex.Plugin.Core.Models.Domain.DomainBaseColor {
        R = almetiaBaseColor.Color[0],
        G = almetiaBaseColor.Color[1],
        B = almetiaBaseColor.Color[2],
        ColorSpace = almetiaBaseColor.ColorSpace ?? 0
      };
    }

    /// <summary>
    /// Writes exactly three components, so an Almetia color that had more components comes back
    /// with three after a round trip.
    /// </summary>
    private static Almetia.Core.Model.Geometry.BaseColor ToAlmetiaBaseColor( Zalsavex.Plugin.Core.Models.Domain.DomainBaseColor domainBaseColor )
    {
      if( domainBaseColor == null )
        return null;
      return new Almetia.Core.Model.Geometry.BaseColor {
        Color = new System.Collections.Generic.List<double> { domainBaseColor.R, domainBaseColor.G, domainBaseColor.B },
        ColorSpace = domainBaseColor.ColorSpace
      };
    }

    /// <summary>
    /// Vertices and Faces are copied into new lists, and null becomes an empty list. Later changes
    /// to the domain mesh therefore do not reach the Almetia mesh.
    /// </summary>
    private static Almetia.Core.Model.Geometry.AlmetiaMesh AlmetiaMeshFromDomain( Zalsavex.Plugin.Core.Models.Domain.DomainMesh domainMesh )
    {
      var vertices = domainMesh.Vertices != null ? new System.Collections.Generic.List<double>( domainMesh.Vertices ) : new System.Collections.Generic.List<double>();
      var faces = domainMesh.Faces != null ? new System.Collections.Generic.List<int>( domainMesh.Faces ) : new System.Collections.Generic.List<int>();
      var almetiaMesh = new Almetia.Core.Model.Geometry.AlmetiaMesh {
        ObjectId = domainMesh.ObjectId,
        Unit = ParseDomainUnitToAlmetia( domainMesh.Unit ),
        Properties = domainMesh.Properties,
        SourceProperties = SourcePropertiesConverter.ToAlmetia( domainMesh.SourceProperties ),
        ExternalProperties = ExternalPropertiesConverter.ToAlmetia( domainMesh.ExternalProperties ),
        Vertices = vertices,
        Faces = faces,
        BaseColor = ToAlmetiaBaseColor( domainMesh.BaseColor ),
        Opacity = domainMesh.Opacity
      };
      // Blob representations are set after construction because the property is found by name
      // through reflection.
      SetAlmetiaMeshPropertyBlobRepresentations( almetiaMesh, domainMesh.PropertyBlobRepresentations );
      // ContainerId is only written when the mesh implements IContainedObject; a null
      // ParentObjectId is written as null.
      if( almetiaMesh is Almetia.Core.Model.IContainedObject contained )
        contained.ContainerId = domainMesh.ParentObjectId;
      return almetiaMesh;
    }

    /// <summary>
    /// The property is read by name through reflection, so this works for both AlmetiaMesh and
    /// ExternalMesh. A missing property, a null value and an empty result all give null, so callers
    /// cannot tell them apart.
    /// </summary>
    private static Zalsavex.Plugin.Core.Models.Domain.DomainRepresentation[] GetAlmetiaMeshPropertyBlobRepresentations( object almetiaMesh )
    {
      if( almetiaMesh == null )
        return null;
      // GetProperty with only a name finds just a public property; a value whose type is not an
      // IEnumerable of IRepresentation makes the "as" cast yield null.
      var val = almetiaMesh.GetType().GetProperty( "PropertyBlobRepresentations" )?.GetValue( almetiaMesh ) as System.Collections.Generic.IEnumerable<Almetia.Core.Model.IRepresentation>;
      if( val == null )
        return null;
      var result = RepresentationConverter.ToDomain( val ).ToArray();
      return result.Length > 0 ? result : null;
    }

    /// <summary>
    /// Nothing is written when there are no representations, so an empty array leaves the Almetia
    /// property at its default.
    /// </summary>
    private static void SetAlmetiaMeshPropertyBlobRepresentations( object almetiaMesh, Zalsavex.Plugin.Core.Models.Domain.DomainRepresentation[] domainReps )
    {
      if( almetiaMesh == null )
        return;
      var prop = almetiaMesh.GetType().GetProperty( "PropertyBlobRepresentations" );
      if( prop == null || domainReps == null || domainReps.Length == 0 )
        return;
      var reps = RepresentationConverter.ToAlmetia( domainReps ).ToArray();
      // SetValue needs the property to have a setter that accepts the array built here; otherwise
      // reflection throws.
      prop.SetValue( almetiaMesh, reps );
    }

    /// <summary>
    /// Builds an AlmetiaPoint from a DomainPoint; a null domain unit becomes Unit.None.
    /// </summary>
    private static Almetia.Core.Model.Geometry.AlmetiaPoint AlmetiaPointFromDomain( Zalsavex.Plugin.Core.Models.Domain.DomainPoint domain )
    {
      var unit = ParseDomainUnitToAlmetia( domain.Unit );

      var almetiaPoint = new Almetia.Core.Model.Geometry.AlmetiaPoint {
        X = domain.X,
        Y = domain.Y,
        Z = domain.Z,
        Unit = unit,
        ObjectId = domain.ObjectId,
        Properties = domain.Properties,
        SourceProperties = SourcePropertiesConverter.ToAlmetia( domain.SourceProperties ),
        ExternalProperties = ExternalPropertiesConverter.ToAlmetia( domain.ExternalProperties )
      };

      // ContainerId is set after construction and only when the point implements IContainedObject.
      if( almetiaPoint is Almetia.Core.Model.IContainedObject containedObject )
        containedObject.ContainerId = domain.ParentObjectId;

      return almetiaPoint;
    }

    /// <summary>
    /// Start and End must be non-null, because their coordinates are read directly. Both end points
    /// and the line itself are stamped with the line's unit.
    /// </summary>
    private static Almetia.Core.Model.Geometry.AlmetiaLine AlmetiaLineFromDomain( Zalsavex.Plugin.Core.Models.Domain.DomainLine domain )
    {
      var unit = ParseDomainUnitToAlmetia( domain.Unit );

      var start = new Almetia.Core.Model.Geometry.Point
        { X = domain.Start.X, Y = domain.Start.Y, Z = domain.Start.Z, Unit = unit };
      var end = new Almetia.Core.Model.Geometry.Point { X = domain.End.X, Y = domain.End.Y, Z = domain.End.Z, Unit = unit };

      // ContainerId is handled after construction, as for points and meshes.
      var almetiaLine = new Almetia.Core.Model.Geometry.AlmetiaLine {
        Start = start,
        End = end,
        Unit = unit,
        ObjectId = domain.ObjectId,
        Properties = domain.Properties,
        SourceProperties = SourcePropertiesConverter.ToAlmetia( domain.SourceProperties ),
        ExternalProperties = ExternalPropertiesConverter.ToAlmetia( domain.ExternalProperties )
      };

      if( almetiaLine is Almetia.Core.Model.IContainedObject containedObject )
        containedObject.ContainerId = domain.ParentObjectId;

      return almetiaLine;
    }

    /// <summary>
    /// Every point gets the polyline's unit, and a null Points list becomes an empty array, so a
    /// null list does not survive a round trip as null.
    /// </summary>
    private static Almetia.Core.Model.Geometry.AlmetiaPolyLine AlmetiaPolyLineFromDomain(
        Zalsavex.Plugin.Core.Models.Domain.DomainPolyline domain )
    {
      var unit = ParseDomainUnitToAlmetia( domain.Unit );
      var points = DomainPointsToAlmetiaPoints( domain.Points, unit );

      var almetiaPolyLine = new Almetia.Core.Model.Geometry.AlmetiaPolyLine {
        Points = points.ToArray(),
        Unit = unit,
        ObjectId = domain.ObjectId,
        Properties = domain.Properties,
        SourceProperties = SourcePropertiesConverter.ToAlmetia( domain.SourceProperties ),
        ExternalProperties = ExternalPropertiesConverter.ToAlmetia( domain.ExternalProperties )
      };

      if( almetiaPolyLine is Almetia.Core.Model.IContainedObject containedObject )
        containedObject.ContainerId = domain.ParentObjectId;

      return almetiaPolyLine;
    }

    /// <summary>
    /// Only BoundaryRings[0] is used and any further rings are not carried; for rings of 5 and 3
    /// points, the result holds the 5 points of the first ring.
    /// </summary>
    private static Almetia.Core.Model.Geometry.AlmetiaPolyLine AlmetiaPolyLineFromDomainSpace(
        Zalsavex.Plugin.Core.Domain.Data.Spatial.DomainSpace domain )
    {
      // With no rings the result is null, and ToAlmetia returns that null for this space.
      if( domain.BoundaryRings is null || domain.BoundaryRings.Count == 0 )
        return null;

      var ring = domain.BoundaryRings[0];
      // A null ring or one with fewer than two points also gives null; two points is the minimum
      // accepted here.
      if( ring is null || ring.Count < 2 )
        return null;

      // The space's metadata and first ring are moved into a temporary DomainPolyline so the
      // ordinary polyline mapper does the rest.
      var polyline = new Zalsavex.Plugin.Core.Models.Domain.DomainPolyline {
        ObjectId = domain.ObjectId,
        ParentObjectId = domain.ParentObjectId,
        Name = domain.Name,
        Properties = domain.Properties,
        Unit = domain.Unit,
        SourceProperties = domain.SourceProperties,
        ExternalProperties = domain.ExternalProperties,
        Points = ring
      };
      return AlmetiaPolyLineFromDomain( polyline );
    }

    /// <summary>
    /// Builds one Almetia Point per domain point, each with the unit passed in rather than one of
    /// its own.
    /// </summary>
    private static System.Collections.Generic.List<Almetia.Core.Model.Geometry.Point> DomainPointsToAlmetiaPoints(
        System.Collections.Generic.IReadOnlyList<Zalsavex.Plugin.Core.Models.Domain.DomainPoint3D> domainPoints,
        Almetia.Core.Model.Geometry.Unit almetiaUnit )
    {
      var points = new System.Collections.Generic.List<Almetia.Core.Model.Geometry.Point>();
      // Null input gives an empty list; a null element inside the list is dereferenced in the loop
      // and throws.
      if( domainPoints is null )
        return points;

      foreach( var point in domainPoints )
        points.Add( new Almetia.Core.Model.Geometry.Point {
          X = point.X, Y = point.Y, Z = point.Z, Unit = almetiaUnit
        } );

      return points;
    }

    /// Converts multiple Almetia objects to Domain objects.
    /// The objects to convert.
    /// The converted Domain objects.
    public static System.Collections.Generic.IEnumerable<Domain.DomainObject> ToDomain(
        System.Collections.Generic.IEnumerable<Almetia.Core.Model.IAlmetiaObject> almetiaObjects )
    {
      return almetiaObjects?.Where( o => o != null ).Select( o => ToDomain( o ) ) ?? System.Linq.Enumerable.Empty<Domain.DomainObject>();
    }

    /// Converts multiple Domain objects to Almetia objects.
    /// The objects to convert.
    /// The converted Almetia objects.
    public static System.Collections.Generic.IEnumerable<Almetia.Core.Model.IAlmetiaObject> ToAlmetia(
        System.Collections.Generic.IEnumerable<Zalsavex.Plugin.Core.Models.Domain.DomainObject> domainObjects )
    {
      return domainObjects?.Where( o => o != null ).Select( o => ToAlmetia( o ) ) ?? System.Linq.Enumerable.Empty<Almetia.Core.Model.IAlmetiaObject>();
    }

    /// Converts a Domain artifact object to an Almetia artifact object.
    /// The object to convert.
    /// The converted Almetia artifact object.
    public static Almetia.Core.Model.Artifact ToAlmetia( Domain.DomainArtifact domainArtifact )
    {
      // Delegates to ArtifactConverter; the collection overloads below use the same converter.
      return ArtifactConverter.ToAlmetia( domainArtifact );
    }

    /// Converts an Almetia artifact object to a Domain artifact object.
    /// The object to convert.
    /// The converted Domain artifact object.
    public static Zalsavex.Plugin.Core.Models.Domain.DomainArtifact ToDomain( Almetia.Core.Model.Artifact almetiaArtifact )
    {
      return ArtifactConverter.ToDomain( almetiaArtifact );
    }

    /// Converts multiple Domain artifact objects to Almetia artifact objects.
    /// The objects to convert.
    /// The converted Almetia artifact objects.
    public static System.Collections.Generic.IEnumerable<Almetia.Core.Model.Artifact> ToAlmetia(
        System.Collections.Generic.IEnumerable<Domain.DomainArtifact> domainArtifacts )
    {
      // Null artifacts are filtered out first and conversion is deferred until the sequence is
      // enumerated.
      return domainArtifacts?.Where( a => a != null ).Select( a => ArtifactConverter.ToAlmetia( a ) )
            ?? System.Linq.Enumerable.Empty<Almetia.Core.Model.Artifact>();
    }

    /// Converts multiple Almetia artifact objects to Domain artifact objects.
    /// The objects to convert.
    /// The converted Domain artifact objects.
    public static System.Collections.Generic.IEnumerable<Zalsavex.Plugin.Core.Models.Domain.DomainArtifact>
        ToDomain( System.Collections.Generic.IEnumerable<Almetia.Core.Model.Artifact> almetiaArtifacts )
    {
      return almetiaArtifacts?.Where( a => a != null ).Select( a => ArtifactConverter.ToDomain( a ) )
           ?? System.Linq.Enumerable.Empty<Zalsavex.Plugin.Core.Models.Domain.DomainArtifact>();
    }

    /// <summary>
    /// A reference that is not an AlmetiaReference gives Guid.Empty for ReferenceAssetId.
    /// </summary>
    private static Domain.DomainAssetInstance AlmetiaCoreAssetInstanceToDomain( Almetia.Core.Model.Assets.AlmetiaAssetInstance almetia )
    {
      // Reads the transform through FlattenTransform, so a 4x4 TransformMatrix becomes a
      // 16-element row-major array and a missing transform becomes null.
      return new Domain.DomainAssetInstance {
        ObjectId = almetia.ObjectId,
        ParentObjectId = (almetia as Almetia.Core.Model.IContainedObject)?.ContainerId,
        ReferenceAssetId = (almetia.Asset as Almetia.Core.Model.AlmetiaReference)?.ObjectId ?? System.Guid.Empty,
        Name = almetia.Name,
        Order = almetia.Order,
        Properties = almetia.Properties,
        TransformationMatrix = FlattenTransform( almetia.Transform?.TransformMatrix ),
        SourceProperties = SourcePropertiesConverter.ToDomain( almetia.SourceProperties ),
        ExternalProperties = ExternalPropertiesConverter.ToDomain( almetia.ExternalProperties )
      };
    }

    /// Converts ExternalAssetInstance to DomainAssetInstance. ExternalId, ExternalIdType promoted to SourceProperties.
    private static Domain.DomainAssetInstance AlmetiaCoreExternalAssetInstanceToDomain( Almetia.Core.Model.Assets.ExternalAssetInstance almetia )
    {
      // Asset, ExternalId and ExternalIdType are read by name through reflection; missing members
      // give Guid.Empty or null instead of failing.
      var referenceAssetId = GetAmbReferenceAssetId( almetia );
      var externalId = GetAmbPropertyString( almetia, "ExternalId" );
      var externalIdType = GetAmbPropertyExternalIdTypeString( almetia, "ExternalIdType" );

      // A null SourceProperties result is replaced with a new instance so the external id can be
      // written into it.
      var sourceProps = SourcePropertiesConverter.ToDomain( almetia.SourceProperties ) ?? new Domain.DomainSourceProperties();
      // External id values only fill empty slots: a SourceId or SourceSystem already present in
      // the source properties wins.
      if( !string.IsNullOrEmpty( externalId ) && string.IsNullOrEmpty( sourceProps.SourceId ) )
        sourceProps.SourceId = externalId;
      if( !string.IsNullOrEmpty( externalIdType ) && string.IsNullOrEmpty( sourceProps.SourceSystem ) )
        sourceProps.SourceSystem = externalIdType;

      // The transform prefers the flattened Transform and falls back to the object's own
      // TransformationMatrix when Transform is missing or has no values.
      return new Domain.DomainAssetInstance {
        ObjectId = System.Guid.Empty,
        ParentObjectId = (almetia as Almetia.Core.Model.IContainedObject)?.ContainerId,
        ReferenceAssetId = referenceAssetId,
        Name = almetia.Name,
        Properties = almetia.Properties,
        TransformationMatrix = FlattenTransform( almetia.Transform?.TransformMatrix ) ?? almetia.TransformationMatrix,
        SourceProperties = sourceProps,
        ExternalProperties = ExternalPropertiesConverter.ToDomain( almetia.ExternalProperties )
      };
    }

    /// <summary>
    /// Returns the ObjectId of whatever object sits in the Asset property. A Guid? holding a value
    /// boxes to a Guid and matches; a missing property, null asset or non-Guid id gives Guid.Empty.
    /// </summary>
    private static System.Guid GetAmbReferenceAssetId( object almetia )
    {
      var assetProp = almetia.GetType().GetProperty( "Asset" );
      var asset = assetProp?.GetValue( almetia );
      if( asset == null )
        return System.Guid.Empty;

      var objIdProp = asset.GetType().GetProperty( "ObjectId" );
      if( objIdProp?.GetValue( asset ) is System.Guid g )
        return g;
      return System.Guid.Empty;
    }

    /// <summary>
    /// The "as" cast gives null for a missing property, a null value or a value that is not a
    /// string.
    /// </summary>
    private static string GetAmbPropertyString( object almetia, string propertyName )
    {
      return almetia.GetType().GetProperty( propertyName )?.GetValue( almetia ) as string;
    }

    /// <summary>
    /// Uses ToString, so a non-string value such as an enum comes back in text form; a missing
    /// property or null value gives null.
    /// </summary>
    private static string GetAmbPropertyExternalIdTypeString( object almetia, string propertyName )
    {
      return almetia.GetType().GetProperty( propertyName )?.GetValue( almetia )?.ToString();
    }

    /// <summary>
    /// Scale is only created when present, and bounds only when both Min and Max are set; a
    /// viewport with just Min gets null bounds.
    /// </summary>
    private static Domain.DomainViewport AlmetiaViewportToDomain( Almetia.Core.Model.Viewport almetiaViewport )
    {
      var scale = almetiaViewport.Scale != null
        ? new Domain.DomainScale( almetiaViewport.Scale.Factor, almetiaViewport.Scale.ScaleString ) : null;
      Domain.DomainOutline2 bounds = null;
      if( almetiaViewport.Bounds?.Min != null && almetiaViewport.Bounds?.Max != null )
      {
        bounds = new Domain.DomainOutline2(
          new Domain.DomainPoint2( almetiaViewport.Bounds.Min.X, almetiaViewport.Bounds.Min.Y ),
          new Domain.DomainPoint2( almetiaViewport.Bounds.Max.X, almetiaViewport.Bounds.Max.Y ) );
      }
      // ViewReferenceId is null when the view reference is not an AlmetiaReference.
      return new Domain.DomainViewport {
        ObjectId = almetiaViewport.ObjectId,
        Name = almetiaViewport.Name,
        Properties = almetiaViewport.Properties,
        ParentObjectId = almetiaViewport.ContainerId,
        ExternalProperties = ExternalPropertiesConverter.ToDomain( almetiaViewport.ExternalProperties ),
        SourceProperties = SourcePropertiesConverter.ToDomain( almetiaViewport.SourceProperties ),
        ViewReferenceId = (almetiaViewport.ViewReference as Almetia.Core.Model.AlmetiaReference)?.ObjectId,
        Scale = scale,
        Bounds = bounds
      };
    }

    /// <summary>
    /// A viewport without a domain id converts to null; a null name becomes an empty string.
    /// </summary>
    private static Almetia.Core.Model.Viewport DomainViewportToAlmetia( Domain.DomainViewport domain )
    {
      if( domain.ObjectId == System.Guid.Empty )
        return null;
      var almetia = new Almetia.Core.Model.Viewport {
        ObjectId = domain.ObjectId,
        Name = domain.Name ?? string.Empty,
        Properties = domain.Properties,
        ContainerId = domain.ParentObjectId,
        ExternalProperties = ExternalPropertiesConverter.ToAlmetia( domain.ExternalProperties ),
        SourceProperties = SourcePropertiesConverter.ToAlmetia( domain.SourceProperties )
      };
      // A view reference is only written for a non-empty id, so both null and Guid.Empty leave
      // ViewReference unset.
      if( domain.ViewReferenceId.HasValue && domain.ViewReferenceId.Value != System.Guid.Empty )
        almetia.ViewReference = new Almetia.Core.Model.AlmetiaReference( domain.ViewReferenceId.Value );
      if( domain.Scale != null )
        almetia.Scale = new Almetia.Core.Model.Geometry.Scale {
          Factor = domain.Scale.Factor, ScaleString = domain.Scale.ScaleString };
      // Bounds are only rebuilt when both corners exist, the same rule AlmetiaViewportToDomain
      // applies in the other direction.
      if( domain.Bounds?.Min != null && domain.Bounds.Max != null )
        almetia.Bounds = new Almetia.Core.Model.Geometry2.Outline2 {
          Min = new Almetia.Core.Model.Geometry2.Point2 { X = domain.Bounds.Min.X, Y = domain.Bounds.Min.Y },
          Max = new Almetia.Core.Model.Geometry2.Point2 { X = domain.Bounds.Max.X, Y = domain.Bounds.Max.Y }
        };
      return almetia;
    }

    private static Domain.DomainViewAnnotationSymbol AlmetiaViewAnnotationSymbolToDomain(
        Almetia.Core.Model.ViewAnnotationSymbol almetiaSymbol )
    {
      // Carries id, properties, container and view reference id; as with viewports, a reference
      // that is not an AlmetiaReference gives a null id.
      return new Domain.DomainViewAnnotationSymbol {
        ObjectId = almetiaSymbol.ObjectId,
        Properties = almetiaSymbol.Properties,
        ParentObjectId = almetiaSymbol.ContainerId,
        ExternalProperties = ExternalPropertiesConverter.ToDomain( almetiaSymbol.ExternalProperties ),
        SourceProperties = SourcePropertiesConverter.ToDomain( almetiaSymbol.SourceProperties ),
        ViewReferenceId = (almetiaSymbol.ViewReference as Almetia.Core.Model.AlmetiaReference)?.ObjectId
      };
    }

    private static Almetia.Core.Model.ViewAnnotationSymbol DomainViewAnnotationSymbolToAlmetia(
        Domain.DomainViewAnnotationSymbol domain )
    {
      // Without a domain id the symbol converts to null.
      if( domain.ObjectId == System.Guid.Empty )
        return null;
      var almetia = new Almetia.Core.Model.ViewAnnotationSymbol {
        ObjectId = domain.ObjectId,
        Properties = domain.Properties,
        ContainerId = domain.ParentObjectId,
        ExternalProperties = ExternalPropertiesConverter.ToAlmetia( domain.ExternalProperties ),
        SourceProperties = SourcePropertiesConverter.ToAlmetia( domain.SourceProperties )
      };
      if( domain.ViewReferenceId.HasValue && domain.ViewReferenceId.Value != System.Guid.Empty )
        almetia.ViewReference = new Almetia.Core.Model.AlmetiaReference( domain.ViewReferenceId.Value );
      return almetia;
    }

    /// <summary>
    /// Needs a non-empty ObjectId; otherwise the result is null, which is also the outcome for
    /// instances that came from an ExternalAssetInstance.
    /// </summary>
    private static Almetia.Core.Model.Assets.AlmetiaAssetInstance AlmetiaAssetInstanceDomainToAlmetia( Domain.DomainAssetInstance domain )
    {
      if( domain.ObjectId == System.Guid.Empty )
        return null;
      // Asset is always set, even to a reference holding Guid.Empty. The transform comes from
      // UnflattenToTransform, so a missing or short TransformationMatrix is written as the
      // identity matrix.
      var almetia = new Almetia.Core.Model.Assets.AlmetiaAssetInstance {
        Asset = new Almetia.Core.Model.AlmetiaReference( domain.ReferenceAssetId ),
        Name = domain.Name ?? string.Empty,
        ObjectId = domain.ObjectId,
        Properties = domain.Properties,
        Order = domain.Order,
        Transform = UnflattenToTransform( domain.TransformationMatrix ),
        SourceProperties = SourcePropertiesConverter.ToAlmetia( domain.SourceProperties ),
        ExternalProperties = ExternalPropertiesConverter.ToAlmetia( domain.ExternalProperties )
      };
      if( almetia is Almetia.Core.Model.IContainedObject contained )
        contained.ContainerId = domain.ParentObjectId;
      return almetia;
    }

    /// <summary>Maps AssetInstance transform to domain TransformationMatrix.</summary>
    public static double[] TransformToTransformationMatrix( Almetia.Core.Model.Math.Transform transform )
    {
      // A null transform, a null matrix or a matrix with no values gives null.
      return FlattenTransform( transform?.TransformMatrix );
    }

    /// <summary>Maps domain DomainTransform to Almetia Transform for AssetInstance.</summary>
    public static Almetia.Core.Model.Math.Transform ToAlmetiaTransform( Zalsavex.Plugin.Core.Models.Domain.DomainTransform domainTransform )
    {
      // A null DomainTransform passes null on to UnflattenToTransform, so the result is the
      // identity transform rather than null.
      return UnflattenToTransform( domainTransform?.ToTransformationMatrix() );
    }

    /// <summary>Flattens transformMatrix to double[16] row-major for Domain transport.</summary>
    internal static double[] FlattenTransform( System.Collections.Generic.IEnumerable<System.Collections.Generic.IList<double>> transformMatrix )
    {
      // A null matrix gives null.
      if( transformMatrix == null )
        return null;
      var list = new System.Collections.Generic.List<double>();
      // Rows are concatenated in order and null rows skipped; row lengths are not checked.
      // [[1,0,0,5],[0,1,0,6],[0,0,1,7],[0,0,0,1]] gives [1,0,0,5,0,1,0,6,0,0,1,7,0,0,0,1], while a
      // 3x3 matrix gives nine values.
      foreach( var row in transformMatrix )
        if( row != null )
          foreach( var v in row )
            list.Add( v );
      // No values at all, for example only null or empty rows, gives null instead of an empty
      // array.
      return list.Count > 0 ? list.ToArray() : null;
    }

    /// <summary>Unflattens double[16] to 4x4 transformMatrix, or identity if null/incomplete.</summary>
    private static Almetia.Core.Model.Math.Transform UnflattenToTransform( double[] matrix )
    {
      var transform = new Almetia.Core.Model.Math.Transform();
      // Fewer than 16 values give the identity; more than 16 keep the first 16 and ignore the
      // rest. The nine values of a flattened 3x3 matrix therefore come back as the identity.
      if( matrix == null || matrix.Length < 16 )
      {
        transform.TransformMatrix = new System.Collections.Generic.List<System.Collections.Generic.IList<double>>
        {
          new System.Collections.Generic.List<double> { 1, 0, 0, 0 },
          new System.Collections.Generic.List<double> { 0, 1, 0, 0 },
          new System.Collections.Generic.List<double> { 0, 0, 1, 0 },
          new System.Collections.Generic.List<double> { 0, 0, 0, 1 }
        };
      }
      else
      {
        // Row-major layout: index r*4+c goes to row r, column c, so matrix[7] lands in row 1,
        // column 3.
        transform.TransformMatrix = new System.Collections.Generic.List<System.Collections.Generic.IList<double>>
        {
          new System.Collections.Generic.List<double> { matrix[0], matrix[1], matrix[2], matrix[3] },
          new System.Collections.Generic.List<double> { matrix[4], matrix[5], matrix[6], matrix[7] },
          new System.Collections.Generic.List<double> { matrix[8], matrix[9], matrix[10], matrix[11] },
          new System.Collections.Generic.List<double> { matrix[12], matrix[13], matrix[14], matrix[15] }
        };
      }
      return transform;
    }
  }
}
