namespace Almetia.Core.Model
{
    /// <summary>
    /// ID enum for external ids so we know the application/external context for the id
    /// </summary>
    public enum ExternalIdType : byte
    {
        /// <summary>
        /// enum corresponding to no value (an error) for external id type.
        /// see note on MimeType.Unknown
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// The ID type for all Revit application generated IDs.
        /// </summary>
        Revit = 1,

        /// <summary>
        /// The ID type for all Rhino application generated IDs.
        /// </summary>
        Rhino = 2,

        /// <summary>
        /// The ID type for AutoCad application generated IDs.
        /// </summary>
        AutoCad = 3,
        
        /// <summary>
        ///  The ID type for a users own ID system
        /// </summary> 
        UserDefined = 4,
        
        /// <summary>
        /// The ID type for a hive's (internal) ID system
        /// </summary> 
        Hive = 6
    }
}
