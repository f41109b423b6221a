namespace Almetia.Core.Model
{
    /// <summary>
    /// Change types for almetia objects
    /// </summary>
    public enum ChangeType : ushort
    {
        // CAREFUL: Only explicitly assign integer values. Do NOT use Flag type enums and auto mapping with indexes

        Create = 1, Modify = 2, Delete = 3
    }
}
