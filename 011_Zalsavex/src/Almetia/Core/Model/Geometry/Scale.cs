/*
 * Holds a scale as an optional factor, a text form, and optional from and to amounts, each with
 * its own unit.
 */
namespace Almetia.Core.Model.Geometry
{
    /// <summary>
    /// Scale Factor and Units
    /// </summary>
    public class Scale
    {
        public double? Factor { get; set; }
        public string ScaleString { get; set; }
        public double? To { get; set; }
        public Unit ToUnit { get; set; }
        public double? From { get; set; }
        public Unit FromUnit { get; set; }
    }
}
