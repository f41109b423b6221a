namespace Almetia.Core.Model
{
    /// <summary>
    /// Arrow head style at one end (or both ends) of a line.
    /// </summary>
    public sealed class ArrowComponent : IStyleComponent
    {
        public StyleColor Color { get; set; }
        public ArrowType ArrowStyle { get; set; }
        public ArrowPosition Position { get; set; }
        public double? ScaleFactor { get; set; }
        public double OrderIdx { get; set; }
    }
}
