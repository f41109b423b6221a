namespace Almetia.Core.Model
{
    /// <summary>
    /// An object that only points at another object (by Almetia id or by external id). References
    /// are not referable themselves, see AlmetiaObjectExtensions.IsReferable.
    /// </summary>
    public interface IReference : IReferable, IAlmetiaObject
    {
    }
}
