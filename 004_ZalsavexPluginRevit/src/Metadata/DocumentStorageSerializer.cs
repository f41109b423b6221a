/*
 * Turns DocumentStorageData into bytes with CacheFormatter and stores them in a Revit document
 * through ZalsavexMetadataSchema, then reads them back the same way. Write logs any failure and
 * rethrows it. TryRead returns false when nothing is stored or when deserialization fails.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Serialization;
using Zalsavex.Plugin.Revit.Schemas;
using System;
using System.IO;

namespace Zalsavex.Plugin.Revit.Metadata;

internal class DocumentStorageSerializer {
  private readonly ZalsavexMetadataSchema zalsavexMetadataSchema;
  private readonly ILogger logger;

  public DocumentStorageSerializer(ZalsavexMetadataSchema zalsavexMetadataSchema, ILogger<DocumentStorageSerializer> logger) {
    this.zalsavexMetadataSchema = zalsavexMetadataSchema;
    this.logger = logger;
  }

  public void Write(Document document, DocumentStorageData storageData) {
    document.ThrowIfNull(nameof(document));
    storageData.ThrowIfNull(nameof(storageData));

    try {
      using var ms = new MemoryStream();
      CacheFormatter.Serialize(ms, storageData, 1);
      zalsavexMetadataSchema.Write(document, ms.ToArray());
    } catch (Exception) {
      logger.LogCritical("Failed to serialize metadata.");
      throw;
    }
  }

  /// <summary>
  /// Fills the caller's storageData in place instead of returning a new object. Note that the
  /// argument order is the reverse of Write.
  /// </summary>
  public bool TryRead(DocumentStorageData storageData, Document document) {
    storageData.ThrowIfNull(nameof(storageData));
    document.ThrowIfNull(nameof(document));

    if (zalsavexMetadataSchema.TryRead(document, out var serializedModel)) {
      try {
        using var ms = new MemoryStream(serializedModel);
        CacheFormatter.Deserialize(ms, storageData, new DeserializationArguments(), 1);
      } catch (Exception ex) {
        logger.LogCritical(ex, "Failed to deserialize metadata.");
        // Reset runs before returning false, so a partly filled object is not handed back as if it
        // had been read.
        storageData.Reset();
        return false;
      }
      return true;
    }
    return false;
  }
}
