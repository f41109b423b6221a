namespace Almetia.Core.Model
{
    /// <summary>
    /// One layer of an object's style (stroke, fill, text, arrow); layers are drawn by OrderIdx.
    /// </summary>
    public interface IStyleComponent
    {
        StyleColor Color { get; set; }
        double OrderIdx { get; set; }
    }
}
