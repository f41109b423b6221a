namespace Almetia.Core.Model.Geometry
{
    /// <summary>
    /// Units for the geometry according to the identifier of the unit
    /// </summary>
    public enum Unit : ushort
    {
        /// <summary>
        /// Value 5 is unused and None is 10, so zero is no defined unit.
        /// </summary>
        Millimeter = 1, Centimeter = 2, Meter = 3, Kilometer = 4, Inch = 6, Foot = 7, Yard = 8, Mile = 9, None = 10
    }
}
