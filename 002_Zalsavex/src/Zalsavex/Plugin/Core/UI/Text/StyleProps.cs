/*
 * Style values that a text entity can carry; each is a plain string and unset ones stay null.
 */
using Newtonsoft.Json;

namespace Zalsavex.Plugin.Core.Text
{
    public class StyleProps : ITextEntityProps
    {
        public string Color { get; set; }

        public string FontSize { get; set; }

        public string FontWeight { get; set; }

        public string FontStyle { get; set; }

        public string TextDecoration { get; set; }
    }
}
