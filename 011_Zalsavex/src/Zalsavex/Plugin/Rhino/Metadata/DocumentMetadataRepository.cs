/*
 * Persists the plugin's streaming storage data inside a Rhino document archive and restores it
 * when a document is opened. Write records a chunk version and then the storage data, serialized
 * by CacheFormatter into a byte array, but only when the shared RhinoStreamingState has a document
 * id and no copy-to-clipboard command is running. Read checks the chunk's major version, reads the
 * byte array back, deserializes it and hands the result to the same streaming state. The public
 * methods log failures and swallow them, while the private helpers log and rethrow so their caller
 * sees the failure.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Serialization;
using Zalsavex.Plugin.Rhino.Streaming;
using Zalsavex.Plugin.Rhino.Utilities;
using Rhino;
using Rhino.FileIO;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Rhino.Metadata;

[SuppressMessage("ReSharper", "PossibleNullReferenceException")]
internal class DocumentMetadataRepository
{
    /// <summary>
    /// Written as the chunk version on every write; Read checks only the major part, so data with a
    /// different minor value is still read.
    /// </summary>
    private const int MetadataMajorVersion = 1;
    private const int MetadataMinorVersion = 0;

    private readonly RhinoStreamingState streamingState;
    private readonly ILogger<DocumentMetadataRepository> logger;

    public DocumentMetadataRepository(RhinoStreamingState streamingState, ILogger<DocumentMetadataRepository> logger)
    {
        this.streamingState = streamingState;
        this.logger = logger;
    }

    /// <summary>
    /// Adds Zalsavex metadata into the <see cref="RhinoDoc"/> archive.
    /// </summary>
    public void Write(RhinoDoc rhinoDoc, BinaryArchiveWriter archive)
    {
        if (rhinoDoc is null)
        {
            logger.LogError("Failed to write plugin data to document because Rhino document is null");
            return;
        }
        // Note: don't need to write anything upon copying, we need to generate new Id:s upon pasting
        if (RhinoCommandsStateTracker.InCopyToClipboardCommand)
            return;

        try
        {
            // Write only if we're in Zalsavex workspace
            if (streamingState.DocumentId != null)
            {
                // The version chunk must come before the byte array, because Read consumes them in
                // this same order.
                archive.Write3dmChunkVersion(MetadataMajorVersion, MetadataMinorVersion);
                WriteAlmetiaMetaDataFromCurrentState(archive);
            }

            // once the document is saved we're reasonably sure the user is keeping it
            if (streamingState.ProjectViewModel.IsShowSaveRecommendedStatus)
                streamingState.ProjectViewModel.IsShowSaveRecommendedStatus = false;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to write to the document.");
        }
    }

    /// <summary>
    /// Runs when Rhino reads the plugin's chunk from a document; errors, including those rethrown
    /// by ReadStateMetadata, are logged here and not passed on.
    /// </summary>
    public void Read(RhinoDoc rhinoDoc, BinaryArchiveReader archive, FileReadOptions options)
    {
        if (rhinoDoc is null)
        {
            logger.LogError("Failed to read plugin data from document because Rhino document is null");
            return;
        }

        // Plugin data is restored only when the document is being opened; other read modes leave
        // the streaming state as it is.
        if (!options.OpenMode) return;

        try
        {
            archive.Read3dmChunkVersion(out var major, out var minor);
            // The read is rejected when the major version differs.
            if (major != MetadataMajorVersion)
            {
                logger.LogError("Unexpected metadata version.");
                return;
            }
            ReadStateMetadata(archive);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to read from the document.");
        }
    }


    /// <exception cref="Exception">Failed to serialize storage data</exception>
    private void WriteAlmetiaMetaDataFromCurrentState(BinaryArchiveWriter archiveWriter)
    {
        logger.LogInformation("Writing storage data to the archive...");

        try
        {
            using var stream = new MemoryStream();
            // The data is fetched once, so the exact instance written to the archive is the one
            // stored back below.
            var storageData = streamingState.GetStorageData();
            CacheFormatter.Serialize(stream, storageData, (int)StorageCacheVersion.Latest);
            archiveWriter.WriteByteArray(stream.ToArray());

            // Update data to cover potential hash refresh
            streamingState.SetStorageData(storageData);

            logger.LogDebug("Storage data was updated.");
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to serialize storage data.");
            // The rethrow is caught and logged by Write, so a serialization failure doesn't leave
            // Write; the version chunk is already in the archive by this point.
            throw;
        }
    }

    /// <exception cref="Exception">Failed to deserialize storage data</exception>
    private void ReadStateMetadata(BinaryArchiveReader archiveReader)
    {
        var serializedData = archiveReader.ReadByteArray();
        // A null array leaves the current streaming state untouched.
        if (serializedData is null)
            return;

        logger.LogInformation("Reading storage data from the document...");

        try
        {
            using var stream = new MemoryStream(serializedData);
            DocumentStorageData storageData = new();
            DeserializationArguments deserializationArguments = new();
            CacheFormatter.Deserialize(stream, storageData, deserializationArguments, (int)StorageCacheVersion.Latest);
            streamingState.SetStorageData(storageData);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to deserialize storage data.");
            // The state is cleared and reset before rethrowing, so a document that failed to read
            // doesn't keep earlier data; Read then logs the exception.
            streamingState.SetStorageData(null);
            streamingState.Reset();
            throw;
        }
    }
}
