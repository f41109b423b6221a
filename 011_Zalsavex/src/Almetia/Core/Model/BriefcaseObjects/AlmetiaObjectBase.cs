namespace Almetia.Core.Model.BriefcaseObjects
{
    /// <summary>
    /// The older name of AAlmetiaObjectBase, kept for the classes that still derive from it, so
    /// that every stored object shares the one set of base fields.
    /// </summary>
    public abstract class AlmetiaObjectBase : AAlmetiaObjectBase
    {
    }
}
