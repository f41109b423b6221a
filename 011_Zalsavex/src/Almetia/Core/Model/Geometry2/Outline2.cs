namespace Almetia.Core.Model.Geometry2
{
    /// <summary>
    /// An axis-aligned 2D extent from its lower corner Min to its upper corner Max.
    /// </summary>
    public class Outline2
    {
        public Point2 Min { get; set; }
        public Point2 Max { get; set; }
    }
}
