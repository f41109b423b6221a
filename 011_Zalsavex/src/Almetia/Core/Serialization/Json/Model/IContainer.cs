namespace Almetia.Core.Serialization.Json.Model
{
    /// <summary>
    /// A JSON object that holds other objects in AlmetiaObjects.
    /// </summary>
    public interface IContainer : IAlmetiaObject
    {
    }
}
