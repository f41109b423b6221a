/*
 * Turns a pending file conversion into a file-representation result: the MIME type comes from the
 * file path, a StaticAsset is built from the conversion's name, asset id and properties, and the
 * file data travels with it.
 */
namespace Zalsavex.Plugin.Core.Conversions.Converters;

[Export(typeof(IObjectConverter))]
public class FileConverter : IObjectConverter
{
  #region Public Functions

  public bool CanConvert(IPendingConversion pendingConversion)
  {
    pendingConversion.ThrowIfNull(nameof(pendingConversion));

    return pendingConversion.IsType<FileConversion>();
  }

  public IConversionResult Convert(IPendingConversion pendingConversion)
  {
    // The direct cast throws for any other conversion type, so Convert relies on CanConvert having
    // returned true first.
    FileConversion conversion = (FileConversion)pendingConversion;
    MimeType mimeType = conversion.FilePath.MimeTypeFromPath();

    StaticAsset asset = new()
    {
      Name = conversion.Name,
      MimeType = mimeType.ToMimeString(),
      ObjectId = conversion.AssetId,
      Properties = conversion.Properties
    };

    return new FileRepresentationConversionResult(conversion.FileData(), mimeType,
      pendingConversion.OrderNumber, asset, pendingConversion.IsDesignAppObject, pendingConversion.ChangeType);
  }

  #endregion
}
