/*
 * A node in formatted text: a type, optional content, properties, and optional child entities.
 */
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Text
{
    public class TextEntity
    {
        public TextEntityType Type { get; set; } = TextEntityType.Div;

        public object Properties { get; set; }

        public string Content { get; set; }

        public List<TextEntity> Entities { get; set; }
    }
}
