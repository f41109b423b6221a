/*
 * Maps model objects to AlmetiaObjectType values. Convert classifies a single instance by its
 * runtime type. GetObjectTypesForType uses reflection to create an instance of every concrete type
 * in this assembly that can be assigned to a given type, then passes each instance through
 * Convert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Almetia.Core.Model
{
  public static class AlmetiaObjectTypeHelper
  {
    public static AlmetiaObjectType Convert(IAlmetiaObject obj)
    {
      // The arms are tested in order and the first match wins. An object that is also
      // IDeletedObject is therefore reported as DeletedObject, and an arm for a base type hides
      // any later arms for its subtypes. Unmatched types throw ArgumentException, and a null obj
      // reaches that arm and fails on GetType().
      return obj switch
      {
        IDeletedObject _ => AlmetiaObjectType.DeletedObject,
        AlmetiaReference _ => AlmetiaObjectType.Reference,
        Edge _ => AlmetiaObjectType.Edge,
        AlmetiaComment _ => AlmetiaObjectType.Comment,
        Board _ => AlmetiaObjectType.Board,
        Viewport _ => AlmetiaObjectType.Viewport,
        ViewAnnotationSymbol _ => AlmetiaObjectType.ViewAnnotationSymbol,
        AlmetiaView _ => AlmetiaObjectType.View,
        Assets.SheetSet _ => AlmetiaObjectType.SheetSet,
        Assets.Sheet _ => AlmetiaObjectType.Sheet,
        Assets.ViewAsset _ => AlmetiaObjectType.ViewAsset,
        Assets.GeneratedStaticAsset _ => AlmetiaObjectType.GeneratedStaticAsset,
        Assets.StaticAsset _ => AlmetiaObjectType.StaticAsset,
        Assets.IAssetInstance _ => AlmetiaObjectType.AssetInstance,
        Assets.ThreeDModelDynamicAsset _ => AlmetiaObjectType.ThreeDModelDynamicAsset,
        Frame _ => AlmetiaObjectType.Frame,
        Geometry.Point _ => AlmetiaObjectType.Point,
        Geometry.Line _ => AlmetiaObjectType.Line,
        Geometry.PolyLine _ => AlmetiaObjectType.PolyLine,
        Geometry.Mesh _ => AlmetiaObjectType.Mesh,
        Math.Transform _ => AlmetiaObjectType.Transform,
        Assets.Sketch _ => AlmetiaObjectType.Sketch,
        SketchLine _ => AlmetiaObjectType.SketchLine,
        SketchFreehand _ => AlmetiaObjectType.SketchFreehand,
        SketchRectangle _ => AlmetiaObjectType.SketchRectangle,
        SketchPolyline _ => AlmetiaObjectType.SketchPolyline,
        TextObject _ => AlmetiaObjectType.TextObject,
        EcsObject _ => AlmetiaObjectType.EcsObject,
        _ => throw new ArgumentException($"Type {obj.GetType().Name} is not a valid object type.")
      };
    }

    public static IEnumerable<AlmetiaObjectType> GetObjectTypesForType(Type interfaceType)
    {
      // Activator.CreateInstance needs a parameterless constructor for each matched type. OfType
      // drops instances that are not IAlmetiaObject. Instance creation and conversion run lazily,
      // again on every enumeration.
      return Assembly.GetExecutingAssembly().GetTypes()
        .Where(t => interfaceType.IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract)
        .Select(x => Activator.CreateInstance(x))
        .OfType<IAlmetiaObject>()
        .Select(Convert);
    }
  }
}
