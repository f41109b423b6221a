namespace Zalsavex.Plugin.UI.Models.MessageBox
{
    /// <summary>
    /// A button of the message box page; the page sends Id back when it is clicked. Variant is
    /// "primary" or "secondary".
    /// </summary>
    public class MessageBoxButton
    {
        public MessageBoxButton(string id, string text, string variant)
        {
            Id = id;
            Text = text;
            Variant = variant;
        }

        public string Id { get; }

        public string Text { get; }

        public string Variant { get; }

        public bool Disabled { get; set; }
    }
}
