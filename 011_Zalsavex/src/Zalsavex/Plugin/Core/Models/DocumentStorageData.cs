using System;
using System.IO;
using System.Reflection;
using Zalsavex.Plugin.Core.Serialization;

namespace Zalsavex.Plugin.Core.Models;

/// <summary>
/// What the plug-in keeps inside the host document (written with CacheFormatter): the document
/// id that ties the document to its published asset.
/// </summary>
public class DocumentStorageData : CacheSerializable<DeserializationArguments>
{
    public Guid DocumentId { get; set; }

    protected override void WriteData(BinaryWriter writer)
    {
        // The field order must match GetData1.
        writer.Write(DocumentId.ToByteArray());
    }

    protected override void GetData(BinaryReader reader, DeserializationArguments arguments)
    {
        InvokeGetDataMethod(MethodBase.GetCurrentMethod()!.DeclaringType!, reader, arguments);
    }

    [CacheVersion(1)]
    private void GetData1(BinaryReader reader, DeserializationArguments _)
    {
        DocumentId = new Guid(reader.ReadBytes(16));
    }

    /// <summary>Back to no document id, after stored data failed to read.</summary>
    public void Reset() => DocumentId = Guid.Empty;

    public override string ToString() => $"document id: {DocumentId}";
}
