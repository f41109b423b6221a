using System.Collections.Generic;
using System.Threading;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.Geometry;
using Zalsavex.Plugin.Rhino.Conversions.Pending;
using Zalsavex.Plugin.Rhino.Extracting;
using Rhino.Geometry;
using System;
using System.Drawing;
using Arc = Rhino.Geometry.Arc;
using Line = Rhino.Geometry.Line;

namespace Zalsavex.Plugin.Grasshopper.Extracting
{
  /// <summary>
  /// Turns a component's geometry into pending uploads: one asset for the component and one object
  /// per usable geometry item.
  /// </summary>
  internal class ComponentPendingConversionList : RhinoPendingConversionsList
  {
    public void AddFromComponent(GH_Component component, IEnumerable<IGH_GeometricGoo> geometry, Guid assetId, string name, CancellationToken cancellationToken)
    {
      // Component type should be set to "create", so that it's applied on all boards if the component is deep-cloned
      var changeType = DomainChangeType.Create;

      Component(component, assetId, name, changeType);


      int index = 0;
      // Null items and items that cannot become geometry are skipped without advancing the index,
      // so entity ids stay consecutive.
      foreach (var geo in geometry)
      {
        cancellationToken.ThrowIfCancellationRequested();

        if (geo is null)
          continue;

        // Native casting first, and Grasshopper-specific types after.
        if (!geo.CastTo<GeometryBase>(out var geom))
        {
          // These Grasshopper types have no native geometry cast, so they are turned into curves
          // by hand.
          geom = geo switch
          {
            GH_Line line => new LineCurve(line.Value),
            GH_Arc arc => new ArcCurve(arc.Value),
            GH_Circle circle => new ArcCurve(circle.Value),
            GH_Rectangle rec => rec.Value.ToNurbsCurve(),
            _ => null
          };
        }

        if (geom is null)
          continue;

        // The IGH_GeometricGoo.ReferenceId works as Guid per run of the component, so we need an additional per-asset index to avoid collisions.
        var id = geo.ReferenceID;
        // For example, asset id A with index 2 gives "A-2", which is stable across runs while the
        // reference id is not.
        var entityId = string.Format("{0}-{1}", assetId, index);

        var material = new ExtractedAppearance(
          BaseMaterialName: string.Empty,
          BaseColor: Color.White,
          Opacity: 1.0
        );

        Object(id, Guid.NewGuid(), 0, entityId, geom, assetId, material.BaseColor, material.Opacity, changeType, string.Empty);

        index++;
      }
    }

    public void Component(GH_Component component, Guid assetId, string name, DomainChangeType changeType)
    {
      // The flag is true only for Create, which is always the case when called from
      // AddFromComponent.
      var conversion = new RhinoAssetConversion(
        name ?? component.NickName,
        assetId,
        component.InstanceGuid,
        0,
        "RhinoDoc",
        changeType,
        changeType == DomainChangeType.Create);
      Add(conversion);
    }
  }
}
