namespace Almetia.Core.Model
{
    /// <summary>
    /// An interface representing what's needed to be detailed levels
    /// </summary>
    public interface IDetailLevels
    {
        /// <summary>
        /// A single representation, unlike the representation arrays on other interfaces.
        /// </summary>
        IRepresentation DetailLevels { get; set; }
    }
}
