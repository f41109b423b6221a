/*
 * Describes a file to convert by its path, display name and target asset id. FileData loads its
 * bytes when they are needed.
 */
using Almetia.Core.Model;
using System;
using System.Buffers;
using System.IO;

namespace Zalsavex.Plugin.Core.Conversions.Pending
{
  public class FileConversion : PendingConversionBase
  {
    public string FilePath { get; }
    public string Name { get; }
    public Guid AssetId { get; }
    /// <summary>
    /// Always a design-app object.
    /// </summary>
    public override bool IsDesignAppObject => true;

    public FileConversion(string path, string name, Guid assetId, string internalId, string internalTypeName, ChangeType changeType) : base(internalId, internalTypeName, changeType)
    {
      FilePath = path;
      Name = name;
      AssetId = assetId;
    }

    /// <summary>
    /// Reads the whole file into memory at each call. A path that does not exist gives an empty
    /// sequence and does not throw.
    /// </summary>
    public ReadOnlySequence<byte> FileData()
    {
      if (File.Exists(FilePath))
      {
        byte[] data = File.ReadAllBytes(FilePath);
        return new ReadOnlySequence<byte>(data);
      }
      return new ReadOnlySequence<byte>();
    }
  }
}
