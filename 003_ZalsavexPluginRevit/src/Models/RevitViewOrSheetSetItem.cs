namespace Zalsavex.Plugin.Revit.Models
{
    /// <summary>
    /// One entry of the 3-D view or sheet set choices of a document: the text shown and the value that identifies
    /// the view (its element id) or the sheet set (its name).
    /// </summary>
    internal class RevitViewOrSheetSetItem
    {
        public string Label { get; set; }

        public string Value { get; set; }
    }
}
