using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalsavex.Plugin.Core.Text.Tiptap;

/// <summary>
/// One node of a rich-text document in the Tiptap editor's JSON form: a "doc" holds blocks such
/// as "paragraph", which hold "text" leaves and inline nodes such as "mention".
/// </summary>
public class TiptapNode
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("text")]
    public string? Text { get; set; }

    [JsonPropertyName("attrs")]
    public Dictionary<string, JsonElement>? Attrs { get; set; }

    [JsonPropertyName("content")]
    public List<TiptapNode>? Content { get; set; }

    [JsonPropertyName("marks")]
    public List<TiptapNode>? Marks { get; set; }

    /// <summary>
    /// True for a missing document and for one that holds no visible text and no inline node
    /// such as a mention; line breaks and empty paragraphs count as blank.
    /// </summary>
    public static bool IsNullOrWhiteSpace(TiptapNode? node)
    {
        if (node is null)
        {
            return true;
        }

        switch (node.Type)
        {
            case "text":
                return string.IsNullOrWhiteSpace(node.Text);
            case null:
            case "doc":
            case "paragraph":
            case "hardBreak":
                return node.Content is null || node.Content.All(IsNullOrWhiteSpace);
            default:
                // Any other node (a mention, an image) is content of its own.
                return false;
        }
    }
}
