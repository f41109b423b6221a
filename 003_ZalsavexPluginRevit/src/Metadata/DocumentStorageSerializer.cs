/*
 * Stores a DocumentStorageData object in a Revit document and restores it. Write serializes it
 * with CacheFormatter into a byte array and passes that to ZalsavexMetadataSchema. TryRead gets
 * the bytes back through the same schema and deserializes them into an instance the caller
 * supplies. Write logs any failure and rethrows it; TryRead logs it, resets the target and returns
 * false.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Serialization;
using Zalsavex.Plugin.Revit.Schemas;
using System;
using System.IO;

namespace Zalsavex.Plugin.Revit.Metadata;

internal class DocumentStorageSerializer
{
    private readonly ZalsavexMetadataSchema zalsavexMetadataSchema;
    private readonly ILogger logger;

    public DocumentStorageSerializer(ZalsavexMetadataSchema zalsavexMetadataSchema, ILogger<DocumentStorageSerializer> logger)
    {
        this.zalsavexMetadataSchema = zalsavexMetadataSchema;
        this.logger = logger; 
    }

    public void Write(Autodesk.Revit.DB.Document document, DocumentStorageData storageData)
    {
        ValidationExtensions.ThrowIfNull(document, nameof(document));
        ValidationExtensions.ThrowIfNull(storageData, nameof(storageData));

        byte[] data;

        try
        {
            using MemoryStream memoryStream = new();
            // The data is serialized into memory first, so the schema only gets a complete array;
            // if serialization throws, the schema's Write is never reached.
            CacheFormatter.Serialize(memoryStream, storageData, 1);
            data = memoryStream.ToArray();
            zalsavexMetadataSchema.Write(document, data);
        }
        catch(Exception)
        {
            logger.LogCritical($"Failed to serialize metadata.");
            throw;
        }
    }

    /// <summary>
    /// Fills storageData in place. False means either the schema found nothing or the stored bytes
    /// failed to deserialize.
    /// </summary>
    public bool TryRead(DocumentStorageData storageData, Autodesk.Revit.DB.Document document)
    {
        ValidationExtensions.ThrowIfNull(storageData, nameof(storageData));
        ValidationExtensions.ThrowIfNull(document, nameof(document));

        bool read = zalsavexMetadataSchema.TryRead(document, out byte[] data);

        if (read)
        {
            try
            {
                using MemoryStream memoryStream = new(data);
                CacheFormatter.Deserialize(memoryStream, storageData, new DeserializationArguments(), 1);
            }
            catch(Exception ex)
            {
                logger.LogCritical(ex, $"Failed to deserialize metadata.");
                // Clears whatever deserialization filled in before it threw, so the caller does
                // not keep a partial object.
                storageData.Reset();
                return false;
            }

            return true;
        }

        return false;
    }
}
