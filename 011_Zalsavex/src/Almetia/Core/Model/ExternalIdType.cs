namespace Almetia.Core.Model
{
    /// <summary>
    /// Byte-backed. 5 is unassigned, so Hive is 6 and Document 7.
    /// </summary>
    public enum ExternalIdType : byte
    {
        Unknown = 0,
        Revit = 1,
        Rhino = 2,
        AutoCad = 3,
        UserDefined = 4,
        Hive = 6,
        Document = 7 // Document level entities (Spaces, Areas, Levels, etc.)
    }
}
