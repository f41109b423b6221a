using System.Buffers;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Conversions.Pending;

/// <summary>
/// Class for handling pending conversion data for files.
/// </summary>
public class FileConversion : PendingConversionBase
{
    public FileConversion(
        string path,
        string name,
        Guid assetId,
        string internalId,
        string internalTypeName,
        DomainChangeType changeType)
    : base(internalId, internalTypeName, changeType)
    {
        FilePath = path;
        Name = name;
        AssetId = assetId;
    }

    /// <summary>
    /// Gets the file contents.
    /// </summary>
    /// <returns>The file contents, or an empty sequence if the file does not exist.</returns>
    public ReadOnlySequence<byte> FileData()
    {
        // A missing file produces an empty sequence instead of an exception, so callers cannot
        // tell a missing file from an empty one by the bytes alone.
        if (File.Exists(FilePath))
        {
            // The whole file is read into memory on every call, and nothing is cached.
            var bytes = File.ReadAllBytes(FilePath);
            return new ReadOnlySequence<byte>(bytes);
        }

        return new ReadOnlySequence<byte>();
    }

    /// <summary>
    /// Gets the file path.
    /// </summary>
    public string FilePath { get; }

    /// <summary>
    /// Gets the name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the asset ID.
    /// </summary>
    public Guid AssetId { get; }

    /// <summary>
    /// File conversions always report themselves as design app objects.
    /// </summary>
    public override bool IsDesignAppObject => true;
}
