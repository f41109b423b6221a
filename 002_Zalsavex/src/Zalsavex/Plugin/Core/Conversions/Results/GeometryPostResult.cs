/*
 * Post-processing result built on an earlier conversion result. It reuses that result's order
 * number, object collection and design-app flag, takes the change type as an argument, and keeps a
 * link to the source result. It can also hold a representable whose representations are applied
 * after its own, as GlbMeshPostResult does.
 */
using Almetia.Core.Model;
using Zalsavex.Plugin.Core.Conversions.Interfaces;

namespace Zalsavex.Plugin.Core.Conversions.Results
{
  public class GeometryPostResult : ConversionResult
  {
    public IConversionResult SourceResult { get; }
    public IAlmetiaRepresentable SourceRepresentable { get; }

    public GeometryPostResult(IConversionResult conversionResult, ChangeType changeType)
      : base(conversionResult.OrderNumber, conversionResult.AlmetiaObjects, conversionResult.IsDesignAppObject, changeType)
    {
      conversionResult.ThrowIfNull(nameof(conversionResult));
      SourceResult = conversionResult;
      // Without a representable this stays null. GlbMeshPostResult checks for null before
      // delegating ids to it.
      SourceRepresentable = default;
    }

    public GeometryPostResult(IConversionResult conversionResult, IAlmetiaRepresentable representable, ChangeType changeType)
      : base(conversionResult.OrderNumber, conversionResult.AlmetiaObjects, conversionResult.IsDesignAppObject, changeType)
    {
      conversionResult.ThrowIfNull(nameof(conversionResult));
      SourceResult = conversionResult;
      SourceRepresentable = representable;
    }
  }
}
