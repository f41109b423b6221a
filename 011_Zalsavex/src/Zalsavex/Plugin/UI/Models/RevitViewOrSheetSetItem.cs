namespace Zalsavex.Plugin.UI.Models
{
    /// <summary>
    /// An entry of the 3D view or sheet set list in the panel: the name shown and the id sent back.
    /// </summary>
    public class RevitViewOrSheetSetItem
    {
        public string Label { get; set; }

        public string Value { get; set; }
    }
}
