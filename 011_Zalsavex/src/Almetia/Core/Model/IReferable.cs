namespace Almetia.Core.Model
{
    /// <summary>
    /// Marks an object that can stand in an object graph on its own: a complex object can swap it
    /// for a reference when it is flattened, and resolve that reference back when it is unflattened.
    /// </summary>
    public interface IReferable : IAlmetiaObject
    {
    }
}
