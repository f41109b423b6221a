namespace Almetia.Core.Serialization.Json.Model
{
    /// <summary>
    /// A JSON object that refers to exactly one view.
    /// </summary>
    public interface IViewReferrer : IAlmetiaObject
    {
        IAlmetiaObject ViewReference { get; set; }
    }
}
