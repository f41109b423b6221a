/*
 * Turns a pending deleted-object conversion into a ConversionResult that carries an
 * AlmetiaDeletedObject with the object's id and parent id, always marked ChangeType.Deleted, with
 * the asset-clear flag passed through.
 */
namespace Zalsavex.Plugin.Core.Conversions.Converters;

[Export(typeof(IObjectConverter))]
internal class ZalsavexDeletedObjectConverter : IObjectConverter
{
  #region Public Functions

  public bool CanConvert(IPendingConversion pendingConversion)
  {
    pendingConversion.ThrowIfNull(nameof(pendingConversion));

    return pendingConversion.IsType<ZalsavexDeletedObjectConversion>();
  }

  public IConversionResult Convert(IPendingConversion pendingConversion)
  {
    // Like the other converters, this cast assumes CanConvert was checked first.
    ZalsavexDeletedObjectConversion conversion = (ZalsavexDeletedObjectConversion)pendingConversion;

    return new ConversionResult(conversion.OrderNumber,
      new AlmetiaDeletedObject { ObjectId = conversion.ObjectId, ParentObjectId = conversion.ParentObjectId },
      pendingConversion.IsDesignAppObject, ChangeType.Deleted, null, conversion.IsAssetClearConversion);
  }

  #endregion
}
