namespace Zalsavex.Plugin.Core.Enums
{
    /// <summary>
    /// This enum describes the individual host applications.
    /// </summary>
    public enum HostApp
    {
        /// <summary>
        /// Explicit values keep the host code stable wherever it is stored or sent.
        /// </summary>
        Revit = 0,
        Rhino = 1,
        AutoCAD = 2,
    }
}
