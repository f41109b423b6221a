using System.Collections.Generic;
using Almetia.Core.Serialization.Json;

namespace Zalsavex.Plugin.Core.Text;

public static class TextEntityExtensions
{
    /// <summary>
    /// The formatted-text JSON the web apps render, the same as <see cref="NoodleFormattedTextBuilder"/>.ToString().
    /// </summary>
    public static string ToJson(this IEnumerable<TextEntity> entities)
    {
        return AlmetiaJsonSerializer.Serialize(entities);
    }
}
