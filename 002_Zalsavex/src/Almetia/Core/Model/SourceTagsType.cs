namespace Almetia.Core.Model
{
   /// <summary>
   /// Numbering is implicit from zero: Unknown is the default, and reordering renumbers every later
   /// member.
   /// </summary>
   public enum SourceTagsType : byte
    {
        Unknown,
        UserDefined,
        Document,
        SubDocument,
        SubAsset,
        Image,
        SheetSet,
        ViewSheet
    }
}
