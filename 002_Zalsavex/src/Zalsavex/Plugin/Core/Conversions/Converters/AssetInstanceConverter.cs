/*
 * Converts an AssetInstanceConversion into an AlmetiaAssetInstance that references the asset by
 * ReferenceAssetId. It wraps that instance in a ConversionResult that keeps the pending
 * conversion's order number, design-app flag and change type. The MEF export lets
 * DesignAppConverter find it among the IObjectConverter instances and pick it when CanConvert is
 * true.
 */
using Almetia.Core.Model.Assets;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Extensions;
using System.ComponentModel.Composition;

namespace Zalsavex.Plugin.Core.Conversions.Converters
{
  [Export(typeof(IObjectConverter))]
  public class AssetInstanceConverter : IObjectConverter
  {
    public bool CanConvert(IPendingConversion pendingConversion)
    {
      pendingConversion.ThrowIfNull(nameof(pendingConversion));
      return pendingConversion.IsType<AssetInstanceConversion>();
    }

    public IConversionResult Convert(IPendingConversion pendingConversion)
    {
      // The direct cast depends on Convert being called only after CanConvert returned true, as
      // DesignAppConverter does. Any other pending type makes it throw InvalidCastException.
      var conversion = (AssetInstanceConversion)pendingConversion;

      // Properties are passed on as the same dictionary, which may be null. A null Transform is
      // replaced by Constants.TransformIdentity.
      var instance = new AlmetiaAssetInstance()
      {
        Asset = new Almetia.Core.Model.AlmetiaReference(conversion.ReferenceAssetId),
        Name = conversion.Name,
        ObjectId = conversion.ObjectId,
        ParentObjectId = conversion.ParentObjectId,
        Properties = conversion.Properties,
        Transform = conversion.Transform ?? Constants.TransformIdentity
      };
      return new ConversionResult(conversion.OrderNumber, instance, pendingConversion.IsDesignAppObject, pendingConversion.ChangeType);
    }

  }
}
