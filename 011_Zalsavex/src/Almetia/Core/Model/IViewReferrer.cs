/*
 * Lets a complex known object point to a view, typed loosely as IAlmetiaObject.
 */
namespace Almetia.Core.Model
{
    public interface IViewReferrer : IComplexObject, IReferable, IAlmetiaObject, IKnownAlmetiaObject
    {
        IAlmetiaObject ViewReference { get; set; }
    }
}
