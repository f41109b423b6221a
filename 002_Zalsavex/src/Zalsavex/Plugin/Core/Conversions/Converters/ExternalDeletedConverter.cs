/*
 * Converts an ExternalDeletedConversion into an ExternalDeletedObject. That object carries the
 * parent id and source properties built from the external id and its id type. It is returned as a
 * ConversionResult marked as a deletion. DesignAppConverter selects this converter when CanConvert
 * accepts the pending type.
 */
using Almetia.Core.Model;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Extensions;
using System.ComponentModel.Composition;

namespace Zalsavex.Plugin.Core.Conversions.Converters
{
  [Export(typeof(IObjectConverter))]
  public class ExternalDeletedConverter : IObjectConverter
  {
    public bool CanConvert(IPendingConversion pendingConversion)
    {
      pendingConversion.ThrowIfNull(nameof(pendingConversion));
      return pendingConversion.IsType<ExternalDeletedConversion>();
    }

    public IConversionResult Convert(IPendingConversion pendingConversion)
    {
      var conversion = (ExternalDeletedConversion)pendingConversion;

      // The two-argument CreateSourceProperties overload is used, so SourceTags is an empty
      // sequence.
      var act = new ExternalDeletedObject()
      {
        ParentObjectId = conversion.ParentObjectId,
        SourceProperties = SourcePropertiesProvider.CreateSourceProperties(conversion.ExternalId, conversion.ExternalIdType)
      };
      // The change type is fixed to DeleteObject, and the pending conversion's own ChangeType is
      // ignored.
      return new ConversionResult(conversion.OrderNumber, act, pendingConversion.IsDesignAppObject, ChangeType.DeleteObject);
    }
  }
}
