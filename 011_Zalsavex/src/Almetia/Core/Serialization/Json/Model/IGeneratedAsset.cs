namespace Almetia.Core.Serialization.Json.Model
{
    /// <summary>
    /// A JSON asset produced by a generating service from other objects.
    /// </summary>
    public interface IGeneratedAsset : IAlmetiaObject
    {
    }
}
