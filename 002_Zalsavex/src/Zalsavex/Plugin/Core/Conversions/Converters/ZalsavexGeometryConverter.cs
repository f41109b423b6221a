/*
 * Converts the point, line and polyline schemas of exported objects into ExternalPoint,
 * ExternalLine and ExternalPolyLine objects. Each copies the object's unit, external id,
 * properties, parent id, and external and source properties. Convert builds the list, applies it
 * to the convertible and wraps the convertible in a GeometryPostResult. Objects of other schema
 * types, or without geometry, give null and are skipped.
 */
namespace Zalsavex.Plugin.Core.Conversions.Converters;

public class ZalsavexGeometryConverter : PostConverterBase
{
  #region Fields

  /// <summary>
  /// CanConvert compares exact runtime types against this list, so a schema type derived from one
  /// of these does not qualify there, while the type patterns in ConvertGeometrySchema would accept
  /// it.
  /// </summary>
  private static List<Type> supportedSchemaTypes = new()
  {
    typeof(PointSchema),
    typeof(LineSchema),
    typeof(PolylineSchema)
  };

  #endregion

  #region Public Functions

  public override bool CanConvert(IPostConvertible postConvertible) =>
    postConvertible.ExportedObjects.Any(eo => supportedSchemaTypes.Contains(eo.Schema.GetType()));

  public override IConversionResult Convert(IPostConvertible postConvertible, CancellationToken cancellationToken)
  {
    // Cancellation is checked only once, before any conversion starts.
    cancellationToken.ThrowIfCancellationRequested();

    List<IAlmetiaObject> zalsavexGeometries = GetZalsavexGeometries(postConvertible.ExportedObjects).ToList();

    if (zalsavexGeometries.Count == 0)
    {
      // When nothing was converted, no objects are applied and the convertible itself is returned
      // as the result.
      return postConvertible;
    }

    postConvertible.ApplyZalsavexObjects(zalsavexGeometries);

    return new GeometryPostResult(postConvertible, postConvertible.ChangeType);
  }

  #endregion

  #region Private Functions

  /// <summary>
  /// Runs lazily; the ToList in Convert walks it once.
  /// </summary>
  private static IEnumerable<IAlmetiaObject> GetZalsavexGeometries(IEnumerable<ExportedObject> exportedObjects)
  {
    foreach (ExportedObject exportedObject in exportedObjects)
    {
      IAlmetiaObject geometry = ConvertGeometrySchema(exportedObject);
      if (geometry != null)
      {
        yield return geometry;
      }
    }
  }

  /// <summary>
  /// Returns null both for unsupported schema types and for supported schemas whose HasGeometry is
  /// false.
  /// </summary>
  private static IAlmetiaObject ConvertGeometrySchema(ExportedObject exportedObject)
  {
    switch (exportedObject.Schema)
    {
      case PointSchema p:
        if (p.HasGeometry)
        {
          return new ExternalPoint
          {
            X = p.Point.X,
            Y = p.Point.Y,
            Z = p.Point.Z,
            Unit = exportedObject.Unit,
            ExternalId = exportedObject.ExternalId,
            ExternalIdType = exportedObject.ExternalIdType,
            Properties = exportedObject.Properties,
            ParentObjectId = exportedObject.ParentObjectId,
            ExternalProperties = exportedObject.ExternalProperties,
            SourceProperties = exportedObject.SourceProperties
          };
        }

        break;
      case LineSchema l:
        if (l.HasGeometry)
        {
          return new ExternalLine
          {
            Start = l.Line.StartPoint,
            End = l.Line.EndPoint,
            Unit = exportedObject.Unit,
            ExternalId = exportedObject.ExternalId,
            ExternalIdType = exportedObject.ExternalIdType,
            Properties = exportedObject.Properties,
            ParentObjectId = exportedObject.ParentObjectId,
            ExternalProperties = exportedObject.ExternalProperties,
            SourceProperties = exportedObject.SourceProperties
          };
        }

        break;
      case PolylineSchema p:
        if (p.HasGeometry)
        {
          // ToArray gives the ExternalPolyLine its own array instead of the polyline's point
          // collection.
          return new ExternalPolyLine
          {
            Points = p.Polyline.Points.ToArray(),
            Unit = exportedObject.Unit,
            ExternalId = exportedObject.ExternalId,
            ExternalIdType = exportedObject.ExternalIdType,
            Properties = exportedObject.Properties,
            ParentObjectId = exportedObject.ParentObjectId,
            ExternalProperties = exportedObject.ExternalProperties,
            SourceProperties = exportedObject.SourceProperties
          };
        }

        break;
    }

    return null;
  }

  #endregion
}
