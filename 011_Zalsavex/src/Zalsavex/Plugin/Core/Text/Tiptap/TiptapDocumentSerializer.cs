using System.Text.Json;

namespace Zalsavex.Plugin.Core.Text.Tiptap;

/// <summary>
/// Reads the Tiptap JSON that the comment editor sends as the text of a comment or reply.
/// </summary>
public static class TiptapDocumentSerializer
{
    /// <summary>
    /// Malformed JSON throws <see cref="JsonException"/>; the literal null gives null.
    /// </summary>
    public static TiptapNode? FromJson(string json, JsonSerializerOptions? options)
    {
        return JsonSerializer.Deserialize<TiptapNode>(json, options);
    }

    public static string ToJson(TiptapNode node, JsonSerializerOptions? options)
    {
        return JsonSerializer.Serialize(node, options);
    }
}
