namespace Almetia.Core.Model.External.Revit
{
    /// <summary>
    /// Revit's level of geometric detail of a view or category, from coarse (least complex) to
    /// fine (most complex).
    /// </summary>
    public enum DetailLevel
    {
        Unspecified = 0,
        Coarse = 1,
        Medium = 2,
        Fine = 3,
    }
}
