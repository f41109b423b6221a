namespace Almetia.Core.Serialization.Json.Model
{
    /// <summary>
    /// A JSON object that carries its levels of detail as one representation.
    /// </summary>
    public interface IDetailLevels
    {
        Representation DetailLevels { get; set; }
    }
}
